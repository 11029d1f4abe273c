using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>The real machine as the removal module sees it: registry, disk, Store packages, scheduled tasks
/// and running processes. Reads only.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRemovalEnvironment : IRemovalEnvironment
{
    private const string AppxScript =
        "Get-AppxPackage | Select-Object Name,PackageFullName,@{n='Version';e={$_.Version.ToString()}}," +
        "InstallLocation,IsFramework,NonRemovable,SignatureKind | ConvertTo-Json -Compress";

    private readonly CommandRunner _commands;

    public WindowsRemovalEnvironment(PlatformServices services, IRegistry registry)
        : this(registry, KnownFolders.FromEnvironment(), services.Commands,
            [services.Paths.ConfigDir, services.Paths.CacheDir])
    {
    }

    public WindowsRemovalEnvironment(IRegistry registry, KnownFolders folders)
        : this(registry, folders, new CommandRunner(), [])
    {
    }

    private WindowsRemovalEnvironment(IRegistry registry, KnownFolders folders, CommandRunner commands,
        IReadOnlyList<string> dataFolders)
    {
        Registry = registry;
        _commands = commands;
        static string F(Environment.SpecialFolder f) => Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify);
        var downloads = WinPath.Combine(folders.UserProfile, "Downloads");
        Locations = new RemovalLocations(folders,
            UserContent: [F(Environment.SpecialFolder.MyDocuments), F(Environment.SpecialFolder.MyPictures),
                F(Environment.SpecialFolder.MyMusic), F(Environment.SpecialFolder.MyVideos),
                F(Environment.SpecialFolder.Favorites), downloads],
            Desktops: [F(Environment.SpecialFolder.DesktopDirectory), F(Environment.SpecialFolder.CommonDesktopDirectory)],
            Downloads: downloads,
            // Vallevan's own data and the folder it runs from.
            VallevanFolders: [.. dataFolders, AppContext.BaseDirectory.TrimEnd('\\', '/')]);
    }

    public IRegistry Registry { get; }
    public FileProbe Files { get; } = FileProbe.Real();
    public RemovalLocations Locations { get; }
    public bool IsElevated { get; } = WindowsSystemInfoProvider.IsElevated();

    /// <summary>A member of the local Administrators group running unelevated can answer a UAC prompt itself.</summary>
    public bool CanElevateSameUser
    {
        get
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.Groups?.Any(g => g.Value == "S-1-5-32-544") == true;
        }
    }

    public IReadOnlyList<InstalledProgram> ReadPrograms() => UninstallEntryReader.Read(Registry, includeHidden: true);

    public async Task<IReadOnlyList<AppxPackage>> ReadPackagesAsync(CancellationToken ct)
    {
        var result = await PowerShellRunner.RunAsync(_commands, AppxScript, ct, timeout: TimeSpan.FromSeconds(120)).ConfigureAwait(false);
        return AppxPackageParser.Parse(result.StdOut);
    }

    public async Task<IReadOnlyList<ScheduledTaskRow>> ReadScheduledTasksAsync(CancellationToken ct)
    {
        var result = await _commands.RunAsync("cmd.exe", ["/c", "chcp 65001 >nul & schtasks /query /fo CSV /v"], ct,
            TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(result.StdOut) ? [] : ScheduledTaskCsvParser.Parse(result.StdOut);
    }

    public IReadOnlyList<RunningProcess> ReadProcesses() =>
        Win32.SnapshotProcesses()
            .Select(p => Win32.GetProcessImagePath(p.Pid) is { } image ? new RunningProcess(p.Pid, image) : null)
            .OfType<RunningProcess>()
            .ToList();

    public IEnumerable<string> ListDirectories(string directory) =>
        Safe(() => Directory.EnumerateDirectories(directory).ToList());

    public IEnumerable<string> ListShortcuts(string directory) =>
        Safe(() => Directory.EnumerateFiles(directory, "*.lnk",
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList());

    public ShellLinkInfo ReadShortcut(string path)
    {
        try { return ShellLinkParser.Parse(File.ReadAllBytes(path))!; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null!; }
    }

    public (long Size, int Files) Measure(string directory)
    {
        long size = 0;
        var count = 0;
        foreach (var f in Safe(() => new DirectoryInfo(directory).EnumerateFiles("*",
                     new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToList()))
        {
            size += f.Length;
            count++;
        }
        return (size, count);
    }

    public bool IsEmptyDirectory(string directory)
    {
        try { return Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static IReadOnlyList<T> Safe<T>(Func<List<T>> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return []; }
    }
}
