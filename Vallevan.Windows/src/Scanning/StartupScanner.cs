/*
 * Lists the programs that start at sign-in and returns them as StartupEntry records, from six
 * registry Run/RunOnce locations and from the user and common Startup folders. ScanRegistry walks
 * the RunKeys table in order, reading each value's command and, where the location has one, the
 * binary StartupApproved value stored under the same name. ScanFolders does the same for files,
 * and reads a shortcut's target from its bytes. Both methods are lazy iterators, so the registry
 * and the disk are read only as the caller enumerates. File listing and reading come in as
 * functions, which Real binds to the real file system.
 */
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>Reads the Run/RunOnce keys and the two Startup folders with their StartupApproved state.</summary>
public sealed class StartupScanner(
    IRegistry registry,
    Func<string, IEnumerable<string>> listFiles,
    Func<string, byte[]?> readBytes,
    string userStartup,
    string commonStartup)
{
    /// <summary>
    /// Fixes the order registry entries come out in. The RunOnce rows carry no approved key, so
    /// their entries get no on/off state and CanToggle is false for them. The two 32-bit machine
    /// Run keys pair with their own 32-bit approved key.
    /// </summary>
    static readonly (StartupSource Source, RegistryRoot Root, string Key, string? ApprovedKey)[] RunKeys =
    [
        (StartupSource.UserRun, RegistryRoot.CurrentUser, WindowsRegistryKeys.Run, WindowsRegistryKeys.StartupApprovedRun),
        (StartupSource.UserRunOnce, RegistryRoot.CurrentUser, WindowsRegistryKeys.RunOnce, null),
        (StartupSource.MachineRun, RegistryRoot.LocalMachine, WindowsRegistryKeys.Run, WindowsRegistryKeys.StartupApprovedRun),
        (StartupSource.MachineRun32, RegistryRoot.LocalMachine, WindowsRegistryKeys.Run32, WindowsRegistryKeys.StartupApprovedRun32),
        (StartupSource.MachineRunOnce, RegistryRoot.LocalMachine, WindowsRegistryKeys.RunOnce, null),
        (StartupSource.MachineRunOnce32, RegistryRoot.LocalMachine, WindowsRegistryKeys.RunOnce32, null),
    ];

    /// <summary>
    /// A missing folder yields no files. An I/O or access error while reading a file gives null, so
    /// one unreadable shortcut gets a null target instead of ending the scan; any other exception
    /// type still propagates.
    /// </summary>
    public static StartupScanner Real(IRegistry registry, KnownFolders folders) => new(
        registry,
        dir => Directory.Exists(dir) ? Directory.EnumerateFiles(dir) : [],
        path =>
        {
            try { return File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        },
        folders.Startup, folders.CommonStartup);

    public IEnumerable<StartupEntry> ScanRegistry()
    {
        foreach (var (source, root, key, approvedKey) in RunKeys)
        {
            foreach (var name in registry.GetValueNames(root, key))
            {
                // Skips the unnamed default value and any value that GetString does not return as
                // a string.
                if (name.Length == 0 || registry.GetString(root, key, name) is not { } command) continue;
                // The state is read from the same root as the Run key, under the entry's own name.
                // A missing value, or one that is not a byte array, becomes null before it reaches
                // the codec.
                var state = approvedKey is null ? null : registry.GetValue(root, approvedKey, name) as byte[];
                // Registry entries have no file path. The root is passed twice, once for the Run
                // key and once for its approved key.
                yield return new StartupEntry(source, name, command, null, RegistryPathResolver.ExtractExecutable(command),
                    StartupApprovedCodec.IsEnabled(state), StartupApprovedCodec.DisabledAt(state), root, key, root, approvedKey);
            }
        }
    }

    public IEnumerable<StartupEntry> ScanFolders()
    {
        foreach (var (source, root, dir) in new[]
                 {
                     (StartupSource.UserFolder, RegistryRoot.CurrentUser, userStartup),
                     (StartupSource.CommonFolder, RegistryRoot.LocalMachine, commonStartup)
                 })
        {
            // An empty folder path is skipped, not listed.
            if (string.IsNullOrEmpty(dir)) continue;
            foreach (var path in listFiles(dir))
            {
                var name = WinPath.FileName(path);
                // desktop.ini holds Explorer's folder settings and is not a startup program.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string? target = path;
                // A .lnk file's target is the path stored in the shortcut, or null when it cannot
                // be read or parsed; any other file is its own target.
                if (WinPath.Extension(path) == ".lnk")
                    target = readBytes(path) is { } bytes ? ShellLinkParser.Parse(bytes)?.TargetPath : null;
                // The state of a folder entry is looked up by file name under the StartupApproved
                // folder key, in the current-user or local-machine root that matches the folder.
                // The folder path fills the entry's RegistryKey slot.
                var state = registry.GetValue(root, WindowsRegistryKeys.StartupApprovedFolder, name) as byte[];
                yield return new StartupEntry(source, name, path, path, target,
                    StartupApprovedCodec.IsEnabled(state), StartupApprovedCodec.DisabledAt(state), root, dir, root,
                    WindowsRegistryKeys.StartupApprovedFolder);
            }
        }
    }
}
