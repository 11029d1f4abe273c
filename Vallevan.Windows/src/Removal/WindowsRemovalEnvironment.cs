using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// <see cref="IRemovalEnvironment"/> on the real machine: the registry, the file system,
/// Get-AppxPackage, schtasks and the process list. Reads only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRemovalEnvironment : IRemovalEnvironment
{
    private readonly PlatformServices _services;

    public WindowsRemovalEnvironment(PlatformServices services, IRegistry registry)
    {
        _services = services;
        Registry = registry;
        var folders = KnownFolders.FromEnvironment();
        static string Special(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        Locations = new RemovalLocations(
            folders,
            [Special(Environment.SpecialFolder.MyDocuments), Special(Environment.SpecialFolder.MyPictures),
             Special(Environment.SpecialFolder.MyMusic), Special(Environment.SpecialFolder.MyVideos), services.Paths.DownloadsDirectory],
            [Special(Environment.SpecialFolder.DesktopDirectory), Special(Environment.SpecialFolder.CommonDesktopDirectory)],
            services.Paths.DownloadsDirectory,
            [services.Paths.ConfigDir, AppContext.BaseDirectory.TrimEnd('\\', '/')]);
    }

    public IRegistry Registry { get; }
    public FileProbe Files { get; } = FileProbe.Real();
    public RemovalLocations Locations { get; }
    public bool IsElevated => _services.Privileged.IsAlreadyElevated;

    // An administrator account gets a consent prompt; a standard account would be asked for another user's password.
    public bool CanElevateSameUser => IsElevated || WindowsSystemInfoProvider.IsElevated()
        || System.Security.Principal.WindowsIdentity.GetCurrent().Claims.Any(c => c.Value == "S-1-5-32-544");

    public IReadOnlyList<InstalledProgram> ReadPrograms() => UninstallEntryReader.Read(Registry);

    public async Task<IReadOnlyList<AppxPackage>> ReadPackagesAsync(CancellationToken ct)
    {
        var r = await PowerShellRunner.RunAsync(_services.Commands, PreinstalledAppsModule.ListScript, ct, TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
        return AppxPackageParser.Parse(r.StdOut);
    }

    public async Task<IReadOnlyList<ScheduledTaskRow>> ReadScheduledTasksAsync(CancellationToken ct)
    {
        var r = await _services.Commands.RunAsync("cmd.exe", ["/c", "chcp 65001 >nul & schtasks /query /fo CSV /v"], ct,
            TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        return ScheduledTaskCsvParser.Parse(r.StdOut);
    }

    public IReadOnlyList<RunningProcess> ReadProcesses()
        => Win32.SnapshotProcesses().Select(p => Win32.GetProcessImagePath(p.Pid) is { } path ? new RunningProcess(p.Pid, path) : null)
            .OfType<RunningProcess>().ToList();

    public IEnumerable<string> ListDirectories(string directory)
    {
        try { return Directory.Exists(directory) ? Directory.EnumerateDirectories(directory).ToList() : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public IEnumerable<string> ListShortcuts(string directory)
    {
        try { return Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.lnk", SearchOption.AllDirectories).ToList() : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public ShellLinkInfo ReadShortcut(string path)
    {
        try { return ShellLinkParser.Parse(File.ReadAllBytes(path)) ?? new ShellLinkInfo(null, null, null, null, null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new ShellLinkInfo(null, null, null, null, null); }
    }

    public (long Size, int Files) Measure(string directory)
    {
        var size = FolderSizer.Measure(directory, new WalkOptions { OnError = (_, _) => { } });
        return (size.Bytes, size.Files);
    }

    public bool IsEmptyDirectory(string directory)
    {
        try { return Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
