/*
 * Runs RemovalSession against an in-memory machine, recording actions and a scripted uninstaller,
 * which share one MemoryRegistry. What the uninstaller removes from that registry decides the
 * uninstall's status, and the actions class records what the sweep trashed or deleted. Each test
 * builds a fresh machine and session. The last test covers the argument and drop helpers with no
 * session.
 */
using Vallevan.Core.Journal;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;
using Xunit;

namespace Vallevan.Tests.Windows.Removal;

// The removal session end to end through its seams: the target's own link resolving again (elevated
// relaunch), the uninstall judged by the entry's key, the sweep's safety rules and its journal; and the
// relaunch/drop argument protocol.
public class RemovalSessionTests
{
    /// <summary>
    /// All known folders sit under C:\, so the program's and the portable tool's paths look like
    /// real Windows paths.
    /// </summary>
    private static readonly KnownFolders Folders = KnownFolders.UnderRoot(@"C:\");

    /// <summary>
    /// A per-user uninstall entry with an install folder and a quoted uninstaller path. Tests
    /// resolve it by its Id and check its registry key after the uninstaller runs.
    /// </summary>
    private static readonly InstalledProgram Editor = new(RegistryRoot.CurrentUser,
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Editor", "Editor", "Editor", "1.0", "Acme", null, 0,
        @"C:\Users\me\AppData\Local\Programs\Editor", @"""C:\Users\me\AppData\Local\Programs\Editor\uninst.exe""", null, false, null);

    // Stand-in machine: a set of existing folders, one program and an in-memory registry; not elevated.
    private sealed class Machine(params string[] dirs) : IRemovalEnvironment
    {
        public MemoryRegistry Reg { get; } = new();
        public IRegistry Registry => Reg;
        /// <summary>
        /// The second delegate matches a path against the folders passed to Machine, ignoring
        /// trailing separators and case. The others always return false, return their input, and
        /// return an empty string.
        /// </summary>
        public FileProbe Files => new(_ => false, p => dirs.Contains(p.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase), s => s, _ => "");
        public RemovalLocations Locations { get; } = new(Folders, [], [], WinPath.Combine(Folders.UserProfile, "Downloads"), [@"C:\Vallevan"]);
        /// <summary>
        /// Not elevated but able to elevate, so items that need elevation are skipped by the sweep
        /// rather than attempted.
        /// </summary>
        public bool IsElevated => false;
        public bool CanElevateSameUser => true;
        public IReadOnlyList<InstalledProgram> ReadPrograms() => [Editor];
        public Task<IReadOnlyList<AppxPackage>> ReadPackagesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<AppxPackage>>([]);
        public Task<IReadOnlyList<ScheduledTaskRow>> ReadScheduledTasksAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<ScheduledTaskRow>>([]);
        public IReadOnlyList<RunningProcess> ReadProcesses() => [];
        public IEnumerable<string> ListDirectories(string d) => [];
        public IEnumerable<string> ListShortcuts(string d) => [];
        public ShellLinkInfo ReadShortcut(string path) => new(null, null, null, null, null);
        /// <summary>
        /// Every folder measures as 4096 bytes in 3 files.
        /// </summary>
        public (long Size, int Files) Measure(string directory) => (4096, 3);
        public bool IsEmptyDirectory(string directory) => false;
    }

    // Records what the session asked for; the registry export of HKCU\Software\Locked fails.
    private sealed class Actions(MemoryRegistry reg) : IRemovalActions
    {
        public readonly List<string> Trashed = [];
        public readonly List<RegistryDeletion> Deleted = [];
        public Task<ItemResult> StopProcessAsync(RemovalItem item, CancellationToken ct) => Task.FromResult(ItemResult.Ok(item));
        public Task<ItemResult> DeleteServiceAsync(RemovalItem item, CancellationToken ct) => Task.FromResult(ItemResult.Ok(item));
        public Task<ItemResult> DeleteScheduledTaskAsync(RemovalItem item, CancellationToken ct) => Task.FromResult(ItemResult.Ok(item));
        public Task<IReadOnlyList<ItemResult>> DeleteFirewallRulesAsync(IReadOnlyList<RemovalItem> items, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ItemResult>>([.. items.Select(i => ItemResult.Ok(i))]);
        /// <summary>
        /// A null result means the export failed, and it is returned for any key ending in
        /// "Locked".
        /// </summary>
        public Task<string?> ExportRegistryKeyAsync(RegistryRoot root, string key, CancellationToken ct) =>
            Task.FromResult(key.EndsWith("Locked") ? null : @"C:\backup\" + WinPath.FileName(key) + ".reg");
        public Task<RegistryEditOutcome> DeleteRegistryAsync(IReadOnlyList<RegistryDeletion> deletions, CancellationToken ct)
        {
            Deleted.AddRange(deletions);
            // Removes keys from the shared registry using the same "root\key" string as
            // MemoryRegistry.K, so the test can check which keys survived.
            foreach (var d in deletions) reg.Keys.Remove(d.Root + "\\" + d.Key);
            return Task.FromResult(new RegistryEditOutcome(deletions.Count, []));
        }
        public Task<bool> MoveToRecycleBinAsync(string path, CancellationToken ct) { Trashed.Add(path); return Task.FromResult(true); }
        public bool DeleteEmptyDirectory(string path) => false;
    }

    // The uninstaller "runs" and, when told to, takes the program's key with it.
    private sealed class Uninstaller(MemoryRegistry reg, bool removesKey) : IUninstallerRunner
    {
        public Task<UninstallerRun> RunAsync(UninstallInvocation invocation, IProgress<string> progress, CancellationToken ct)
        {
            // The run always reports success, exit code 0. Only when removesKey is set does it
            // delete the program's uninstall key, as a real uninstaller would.
            if (removesKey) reg.Keys.Remove(Editor.Root + "\\" + Editor.Key);
            return Task.FromResult(new UninstallerRun(true, 0, false));
        }
        public Task<UninstallerRun> RemovePackageAsync(AppxPackage package, CancellationToken ct)
            => Task.FromResult(new UninstallerRun(true, 0, false));
    }

    /// <summary>
    /// Zero grace and poll intervals mean the key check after uninstalling is not delayed by
    /// waiting.
    /// </summary>
    private static RemovalSession Session(Machine m, Actions a, bool removesKey, ChangeJournal? journal = null) =>
        new(m, a, new Uninstaller(m.Reg, removesKey), new RemovalSessionOptions
        {
            KeyRemovalGrace = TimeSpan.Zero, PollInterval = TimeSpan.Zero, Journal = journal, ModuleName = "Program Kaldırıcı",
        });

    [Fact]
    public async Task ResolvesTheTargetsOwnLinkAgain_AsTheElevatedRelaunchPassesIt()
    {
        var m = new Machine(@"C:\Tools\Tool");
        var session = Session(m, new Actions(m.Reg), removesKey: false);
        var ct = TestContext.Current.CancellationToken;

        // The link of a resolved target resolves again to the same InstalledProgram instance. A
        // folder path resolves as a portable folder because the machine reports that folder as
        // existing.
        var installed = (await session.ResolveAsync("kayit:" + Editor.Id, ct)).Target!;
        Assert.Same(Editor, (await session.ResolveAsync(installed.Link, ct)).Target!.Program);
        var portable = (await session.ResolveAsync(@"C:\Tools\Tool", ct)).Target!;
        Assert.Equal(@"C:\Tools\Tool", (await session.ResolveAsync(portable.Link, ct)).Target!.PortableFolder);
    }

    [Fact]
    public async Task Uninstall_IsJudgedByTheEntrysKey()
    {
        var ct = TestContext.Current.CancellationToken;
        // The uninstaller reports success in both cases, yet the status is Completed only when the
        // key is gone and Unknown when it remains, so the exit code alone does not settle it.
        foreach (var (removesKey, expected) in new[] { (true, UninstallStatus.Completed), (false, UninstallStatus.Unknown) })
        {
            var m = new Machine();
            // The key exists before the run, so whether it is still there afterwards is what
            // changes between the two cases.
            m.Reg.Set(Editor.Root, Editor.Key, "DisplayName", "Editor");
            var session = Session(m, new Actions(m.Reg), removesKey);
            var preview = new RemovalPreview(RemovalTarget.ForProgram(Editor),
                new UninstallInvocation(@"C:\Users\me\AppData\Local\Programs\Editor\uninst.exe", "", false, false, ""),
                false, false, RemovalPlan.Empty, ElevationDecision.RunHere);
            Assert.Equal(expected, (await session.UninstallAsync(preview, null!, ct)).Status);
        }
    }

    [Fact]
    public async Task Sweep_SkipsElevatedItems_KeepsKeysItCouldNotBackUp_AndJournalsTheRest()
    {
        var dir = Directory.CreateTempSubdirectory("vallevan-removal-");
        try
        {
            var m = new Machine();
            m.Reg.Set(RegistryRoot.CurrentUser, @"Software\Editor", "x", 1).Set(RegistryRoot.CurrentUser, @"Software\Locked", "x", 1);
            var actions = new Actions(m.Reg);
            var journal = new ChangeJournal(Path.Combine(dir.FullName, "degisiklikler.jsonl"));
            var session = Session(m, actions, removesKey: true, journal);
            // Builds a registry-key item: LocalMachine keys need elevation and CurrentUser keys
            // are per-user.
            RemovalItem Key(string k, RegistryRoot root = RegistryRoot.CurrentUser) => new()
            {
                Kind = RemovalItemKind.RegistryKey, Location = k, Root = root, Key = k, Reason = "test",
                RequiresElevation = root == RegistryRoot.LocalMachine, PerUser = root == RegistryRoot.CurrentUser,
            };
            var folder = new RemovalItem { Kind = RemovalItemKind.Folder, Location = Editor.InstallLocation!, Path = Editor.InstallLocation,
                Reason = "test", PerUser = true, SizeBytes = 4096 };
            var step = new UninstallStep(UninstallStatus.Completed, 0, false, "ok");

            // The sweep gets the install folder and three keys: one that can be backed up, one
            // whose export fails, and one under LocalMachine.
            var outcome = await session.RemoveAsync(RemovalTarget.ForProgram(Editor), step,
                [folder, Key(@"Software\Editor"), Key(@"Software\Locked"), Key(@"Software\Machine", RegistryRoot.LocalMachine)],
                ct: TestContext.Current.CancellationToken);

            // The folder went to the recycle bin and was not deleted outright.
            Assert.Equal([Editor.InstallLocation!], actions.Trashed);
            Assert.Equal(@"Software\Editor", Assert.Single(actions.Deleted).Key);
            // Only the backed-up key was deleted. The key whose export failed is reported as
            // Failed and is still in the registry, and the LocalMachine key is Skipped because the
            // session is not elevated.
            Assert.Equal(@"Software\Locked", Assert.Single(outcome.Failed).Item.Key);
            Assert.Equal(@"Software\Machine", Assert.Single(outcome.Skipped).Location);
            Assert.True(m.Reg.KeyExists(RegistryRoot.CurrentUser, @"Software\Locked"));
            // The freed bytes are the folder's 4096; the registry keys add nothing.
            Assert.Equal(4096, outcome.BytesFreed);
            Assert.NotEmpty(journal.ReadAll());
            // Every journal entry carries this session's BatchId.
            Assert.All(journal.ReadAll(), e => Assert.Equal(session.BatchId, e.BatchId));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void RelaunchArguments_RoundTrip_AndDropsPickOneProgram()
    {
        var args = RemovalArguments.Build(@"C:\Program Files\Editor", confirmed: true, profile: @"C:\Users\me");
        // Build and Parse round-trip the path, the confirmed flag and the profile. The flags
        // without a path parse to null.
        Assert.Equal(new RemovalArguments.Request(@"C:\Program Files\Editor", true, @"C:\Users\me"), RemovalArguments.Parse(args));
        Assert.Null(RemovalArguments.Parse([RemovalArguments.Flag, RemovalArguments.ConfirmedFlag]));
        Assert.True(RemovalArguments.TryParseWizardPage(RemovalArguments.WizardPage("kayit:x"), out var page));
        Assert.Equal("kayit:x", page);

        // A file URL with a trailing slash and the same path in other casing collapse to one
        // folder, with no note. Two executables or a .url shortcut yield a note instead of a clean
        // choice.
        Assert.Equal((@"C:\Apps\Tool", null), RemovalDrop.Choose([@"file:///C:/Apps/Tool/", @"c:\apps\tool"], _ => true));
        Assert.NotNull(RemovalDrop.Choose([@"C:\a.exe", @"C:\b.exe"], _ => false).Note);
        Assert.NotNull(RemovalDrop.Choose([@"C:\Links\site.url"], _ => false).Note);
    }
}
