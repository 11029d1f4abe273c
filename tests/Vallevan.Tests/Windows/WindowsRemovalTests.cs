/*
 * Exercises the uninstall side of the program: ProgramResolver and LeftoverScanner run against an
 * in-memory IRemovalEnvironment built from a list of paths, and LeftoverPlanner receives its
 * FileProbe directly. The install-monitor snapshot differ, log matcher and pre-check, the removal
 * command-line parser and the RemovalRules decisions are called as plain functions. The shared
 * Folders tree and the Program helper give every test the same profile layout and uninstall-key
 * shape, so programs differ only by name, folder and registry root.
 */
using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;
using Xunit;

namespace Vallevan.Tests.Windows;

// Removal: resolving, leftover scanning and planning through IRemovalEnvironment, the install
// differ and log matcher, the command line.
public class WindowsRemovalTests
{
    /// <summary>
    /// One fixed profile tree shared by every test, so the safety and location checks compare paths
    /// against the same folders.
    /// </summary>
    private static readonly KnownFolders Folders = new(@"C:\Users\me", @"C:\Users\me\AppData\Local", @"C:\Users\me\AppData\Roaming",
        @"C:\Users\me\AppData\Local\Temp", @"C:\Windows", @"C:\", @"C:\ProgramData", @"C:\Program Files", @"C:\Program Files (x86)",
        @"C:\Users\me\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup", @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp",
        @"C:\Users\me\AppData\Roaming\Microsoft\Windows\Recent");

    private static InstalledProgram Program(string name, string folder, RegistryRoot root = RegistryRoot.LocalMachine) => new(root,
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name, name, name, "1.0", "Acme", null, 0, folder,
        $@"""{folder}\uninst.exe""", null, false, null);

    // Stand-in environment over a list of existing paths and programs.
    private sealed class FakeEnvironment(string[] paths, params InstalledProgram[] programs) : IRemovalEnvironment
    {
        /// <summary>
        /// Trims trailing backslashes only from the probed path, not from the list entries, and
        /// compares case-insensitively.
        /// </summary>
        bool Exists(string p) => paths.Any(x => x.Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        public IRegistry Registry { get; } = new MemoryRegistry();
        /// <summary>
        /// A listed path with an extension counts as a file and one without counts as a directory,
        /// so C:\Tools\Tool is a folder and tool.exe a file.
        /// </summary>
        public FileProbe Files => new(p => Exists(p) && WinPath.Extension(p).Length > 0, p => Exists(p) && WinPath.Extension(p).Length == 0,
            s => s, _ => "");
        /// <summary>
        /// The last list holds the folder that the resolver test expects to be refused with
        /// ResolveFailure.Vallevan.
        /// </summary>
        public RemovalLocations Locations { get; } = new(Folders, [@"C:\Users\me\Documents"], [@"C:\Users\me\Desktop"],
            @"C:\Users\me\Downloads", [@"C:\Users\me\AppData\Local\Programs\Vallevan"]);
        /// <summary>
        /// Not elevated but able to elevate as the same user; the portable scan is expected to need
        /// no elevation in this setup.
        /// </summary>
        public bool IsElevated => false;
        public bool CanElevateSameUser => true;
        public IReadOnlyList<InstalledProgram> ReadPrograms() => programs;
        public Task<IReadOnlyList<AppxPackage>> ReadPackagesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<AppxPackage>>([]);
        public Task<IReadOnlyList<ScheduledTaskRow>> ReadScheduledTasksAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<ScheduledTaskRow>>([]);
        public IReadOnlyList<RunningProcess> ReadProcesses() => [];
        /// <summary>
        /// Returns only the direct children of the folder that have no extension, so files and
        /// deeper folders are left out.
        /// </summary>
        public IEnumerable<string> ListDirectories(string d) => paths.Where(p =>
            WinPath.DirectoryName(p)?.Equals(d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == true && WinPath.Extension(p).Length == 0);
        /// <summary>
        /// Unlike ListDirectories, this matches .lnk files at any depth under the folder, and the
        /// extension comparison is case-sensitive.
        /// </summary>
        public IEnumerable<string> ListShortcuts(string d) => paths.Where(p => WinPath.Extension(p) == ".lnk" && RemovalSafety.IsInside(p, d));
        /// <summary>
        /// Any shortcut whose path contains "Tool" points at the portable tool.exe, which is how
        /// the desktop link is tied to the portable folder.
        /// </summary>
        public ShellLinkInfo ReadShortcut(string path) => new(path.Contains("Tool") ? @"C:\Tools\Tool\tool.exe" : null, null, null, null, null);
        /// <summary>
        /// The size and file count are constant, since no assertion depends on them.
        /// </summary>
        public (long Size, int Files) Measure(string directory) => (1234, 2);
        public bool IsEmptyDirectory(string directory) => false;
    }

    [Fact]
    public async Task Resolver_FindsTheProgramByLinkNameOrPath_AndRefusesVallevan()
    {
        var editor = Program("Editor", @"C:\Program Files\Editor");
        // The two Twin programs live in folders that are absent from the path list; only their
        // identical names matter.
        var env = new FakeEnvironment([@"C:\Program Files\Editor", @"C:\Program Files\Editor\bin\ed.exe", @"C:\Tools\Tool", @"C:\Tools\Tool\tool.exe",
            @"C:\Users\me\AppData\Local\Programs\Vallevan"], editor, Program("Twin", @"C:\A"), Program("Twin", @"C:\B"));
        var resolver = new ProgramResolver(env, new RemovalSafety(env.Locations));
        var ct = TestContext.Current.CancellationToken;

        // A "kayit:" prefix followed by a program Id selects that program directly from
        // ReadPrograms.
        Assert.Same(editor, (await resolver.ResolveAsync("kayit:" + editor.Id, ct)).Target!.Program);
        // A file inside a program's install folder resolves to that program, not to a portable
        // target.
        Assert.Same(editor, (await resolver.ResolveAsync(@"C:\Program Files\Editor\bin\ed.exe", ct)).Target!.Program);
        // A quoted exe that lies under no program's folder becomes a Portable target, with its
        // containing directory as the folder.
        var portable = (await resolver.ResolveAsync(@"""C:\Tools\Tool\tool.exe""", ct)).Target!;
        Assert.Equal((RemovalTargetKind.Portable, @"C:\Tools\Tool", @"C:\Tools\Tool\tool.exe"),
            (portable.Kind, portable.PortableFolder, portable.PortableExe));
        // Two programs with the same name give Ambiguous rather than the first match.
        Assert.Equal(ResolveFailure.Ambiguous, (await resolver.ResolveAsync("Twin", ct)).Failure);
        Assert.Equal(ResolveFailure.Vallevan, (await resolver.ResolveAsync(@"C:\Users\me\AppData\Local\Programs\Vallevan", ct)).Failure);
        Assert.Equal(ResolveFailure.NotFound, (await resolver.ResolveAsync(@"C:\Nowhere\x.exe", ct)).Failure);
    }

    [Fact]
    public async Task Scanner_PlansAPortableFolderAndItsShortcut()
    {
        // The desktop shortcut is found through ListShortcuts over the desktop location and tied
        // to the target through ReadShortcut.
        var env = new FakeEnvironment([@"C:\Tools\Tool", @"C:\Tools\Tool\tool.exe", @"C:\Users\me\Desktop\Tool.lnk"]);
        var target = new RemovalTarget(RemovalTargetKind.Portable, "Tool", @"C:\Tools\Tool")
            { PortableFolder = @"C:\Tools\Tool", PortableExe = @"C:\Tools\Tool\tool.exe" };
        var plan = await new LeftoverScanner(env, new RemovalSafety(env.Locations)).ScanAsync(target, TestContext.Current.CancellationToken);
        Assert.Contains(plan.Items, i => i.Kind == RemovalItemKind.Folder && i.Path == @"C:\Tools\Tool");
        Assert.Contains(plan.Items, i => i.Kind == RemovalItemKind.Shortcut && i.Path == @"C:\Users\me\Desktop\Tool.lnk");
        Assert.False(plan.RequiresElevation);
    }

    [Fact]
    public void LeftoverPlanner_TakesTheFolderOnlyWhenNoOtherProgramLivesThere()
    {
        // No file exists and only the two folders exist, so the uninstaller that the helper names
        // is reported missing.
        var files = new FileProbe(p => false, p => p is @"C:\Program Files\Acme" or @"C:\Program Files\Acme\Suite", s => s, _ => "");
        var safety = new RemovalSafety(new FakeEnvironment([]).Locations);
        var planner = new LeftoverPlanner(safety, files, _ => [], _ => null);
        var gone = Program("Gone", @"C:\Program Files\Acme\Suite");
        // The program list includes the program being planned; its folder is taken because no
        // other program lives there.
        var plan = planner.Plan(gone, [gone]);
        Assert.Equal(@"C:\Program Files\Acme\Suite", plan.LeftoverFolder);
        Assert.True(plan.UninstallerMissing);
        Assert.Equal(gone.Key, Assert.Single(plan.RegistryKeys).Key);
        // Gone's folder lies inside Outer's folder, so Outer's folder is reported as skipped and
        // no leftover folder is planned.
        var shared = planner.Plan(Program("Outer", @"C:\Program Files\Acme"), [Program("Outer", @"C:\Program Files\Acme"), gone]);
        Assert.Null(shared.LeftoverFolder);
        Assert.Equal(@"C:\Program Files\Acme", shared.SkippedFolder);
    }

    [Fact]
    public void Differ_And_LogMatcher_FindTheInstalledProgram()
    {
        // Both snapshots hold C:\Program Files, so only the Editor folder, its 500-byte file and
        // the uninstall key count as added.
        var before = new InstallSnapshot();
        before.AddFile(new FsEntry(@"C:\Program Files", true, 0, DateTime.UnixEpoch));
        var after = new InstallSnapshot();
        after.AddFile(new FsEntry(@"C:\Program Files", true, 0, DateTime.UnixEpoch));
        after.AddFile(new FsEntry(@"C:\Program Files\Editor", true, 0, DateTime.UnixEpoch));
        after.AddFile(new FsEntry(@"C:\Program Files\Editor\ed.exe", false, 500, DateTime.UnixEpoch));
        var editor = Program("Editor", @"C:\Program Files\Editor");
        after.AddKey(editor.Root, editor.Key);
        var changes = InstallDiffer.Compare(before, after);
        // Only the new folder is listed, and AddedBytes sums the one added file: 500.
        Assert.Equal([@"C:\Program Files\Editor"], changes.AddedDirectories);
        Assert.Equal(500, changes.AddedBytes);
        // Of the two candidates, only Editor's folder and key appear in the changes, so Old is not
        // returned.
        var found = Assert.Single(InstallLogMatcher.Find(changes, [editor, Program("Old", @"C:\Old")], @"C:\Downloads\editor-setup-1.0.exe"));
        Assert.Equal(editor.Id, found.Id);
        // The summary text is expected to count the one added folder.
        Assert.Contains("1 klasör", InstallLogPlanner.Counts(changes));
    }

    [Fact]
    public void InstallMonitor_PreCheck_PassesAnExistingExeOrMsi_AndRefusesTheRest()
    {
        // WindowsInstallMonitor.CreateSession is Windows-only and hands over File.Exists, so the
        // session is built here with a stand-in file check; the pre-check neither snapshots nor
        // runs, so those parts are left out.
        var env = new FakeEnvironment([]);
        // present.Contains is passed as the existence check, and Enumerable.Contains compares
        // these strings case-sensitively.
        string[] present = [@"C:\Downloads\setup.exe", @"C:\Downloads\setup.msi", @"C:\Downloads\notes.txt"];
        var session = new InstallMonitorSession(null!, null!, new InstallLogStore(Path.GetTempPath()), env.ReadPrograms,
            present.Contains, InstallWatchScope.For(env.Locations));
        // Check returns null when a path is accepted, and a quoted path is accepted too.
        Assert.Null(session.Check(@"C:\Downloads\setup.exe"));
        Assert.Null(session.Check(@"""C:\Downloads\setup.msi"""));
        // gone.exe has an accepted extension but is absent, so the not-found message carries the
        // path; notes.txt exists but is refused because of its extension.
        Assert.Equal(@"Kurulum dosyası bulunamadı: C:\Downloads\gone.exe", session.Check(@"C:\Downloads\gone.exe"));
        Assert.Equal("Yalnızca .exe ve .msi kurulum dosyaları izlenebilir.", session.Check(@"C:\Downloads\notes.txt"));
    }

    [Fact]
    public void CommandLine_And_Decisions()
    {
        // The quoted target loses its quotes, "--evet" sets Apply and "--zorla" sets Force, while
        // Quiet stays false.
        var (o, error) = RemovalCommandLine.Parse([@"""C:\Tools\Tool""", "--evet", "--zorla"]);
        Assert.Null(error);
        Assert.Equal((@"C:\Tools\Tool", true, false, true), (o!.Target, o.Apply, o.Quiet, o.Force));
        // An unknown option, two positional targets and an empty argument list each produce an
        // error.
        Assert.NotNull(RemovalCommandLine.Parse(["--bilinmeyen", "x"]).Error);
        Assert.NotNull(RemovalCommandLine.Parse(["a", "b"]).Error);
        Assert.NotNull(RemovalCommandLine.Parse([]).Error);

        // With the first argument false and the second true, a per-machine target leads to
        // Relaunch; with both false and only an elevated item, the run continues here and skips
        // the elevated items.
        Assert.Equal(ElevationDecision.Relaunch, RemovalRules.Decide(false, true, perMachineTarget: true, anyElevatedItem: false));
        Assert.Equal(ElevationDecision.RunHereSkipElevated, RemovalRules.Decide(false, false, false, true));
        // A zero exit code alone is not enough: if the uninstall entry still exists the status is
        // Unknown, and only its absence gives Completed.
        Assert.Equal(UninstallStatus.Completed, RemovalRules.Judge(true, 0, false, entryStillExists: false));
        Assert.Equal(UninstallStatus.Unknown, RemovalRules.Judge(true, 0, false, entryStillExists: true));
        Assert.Equal(UninstallStatus.Cancelled, RemovalRules.Judge(false, 1223, false, true));
    }
}
