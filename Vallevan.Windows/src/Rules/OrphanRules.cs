using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// When a registry entry is a leftover: only when it names a full path that is gone. Anything
/// that cannot be proven missing (bare names, msiexec, unreadable text) is not an orphan.
/// </summary>
public static class OrphanRules
{
    static readonly string[] MuiSuffixes = [".FriendlyAppName", ".ApplicationCompany"];

    /// <summary>The resolved command names a rooted file that does not exist.</summary>
    public static bool TargetMissing(CommandTarget target, FileProbe files)
        => target.Kind == CommandTargetKind.Path && target.Path is { Length: > 0 } path
           && WinPath.IsRooted(path) && !files.PathExists(path);

    public static bool IsRunEntryOrphan(string? command, FileProbe files)
        => TargetMissing(RegistryPathResolver.Resolve(command, files.Expand, files.FileExists), files);

    /// <summary>The uninstaller is gone and so is the install folder (when one is recorded).</summary>
    public static bool IsUninstallEntryOrphan(string? uninstallString, string? installLocation, FileProbe files)
    {
        if (!IsRunEntryOrphan(uninstallString, files)) return false;
        if (string.IsNullOrWhiteSpace(installLocation)) return true;
        string folder = WinPath.Clean(files.Expand(installLocation)).TrimEnd('\\', '/');
        return !WinPath.IsRooted(folder) || !files.DirectoryExists(folder);
    }

    public static bool IsAppPathOrphan(string? value, FileProbe files) => IsRunEntryOrphan(value, files);

    /// <summary>A SharedDLLs value name is the file's full path.</summary>
    public static bool IsSharedDllOrphan(string? value, FileProbe files)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        string path = WinPath.Clean(files.Expand(value));
        return WinPath.IsRooted(path) && !files.PathExists(path);
    }

    /// <summary>Font values hold a file name inside the fonts folder or a full path.</summary>
    public static string FontFilePath(string fileName, string fontsDirectory)
    {
        string clean = WinPath.Clean(fileName);
        return WinPath.IsRooted(clean) ? clean : WinPath.Combine(fontsDirectory, clean);
    }

    public static bool IsFontOrphan(string? fileName, string fontsDirectory, FileProbe files)
        => !string.IsNullOrWhiteSpace(fileName) && !files.FileExists(FontFilePath(fileName, fontsDirectory));

    /// <summary>
    /// "C:\App\app.exe.FriendlyAppName" → "C:\App\app.exe"; null for resource strings ("@…") and
    /// anything that is not a full path.
    /// </summary>
    public static string? MuiCacheFilePath(string valueName)
    {
        if (valueName.StartsWith('@')) return null;
        string path = valueName;
        foreach (var suffix in MuiSuffixes)
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { path = path[..^suffix.Length]; break; }
        return WinPath.IsRooted(path) ? path : null;
    }
}
