using Vallevan.Core.Localization;
using Vallevan.Core.Startup;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Turns startup entries, logon tasks and auto-start services into <see cref="StartupItem"/>s for
/// the startup watch. Keys start with the source kind: "run", "folder", "task", "service".
/// </summary>
public static class StartupWatchSources
{
    public static StartupItem FromEntry(StartupEntry e, string? publisher)
    {
        var name = WinPath.Extension(e.Name) == ".lnk" ? e.Name[..^4] : e.Name;
        return new StartupItem((e.IsRegistry ? "run:" : "folder:") + e.Name, name, publisher, e.SourceLabel, e.Command);
    }

    public static StartupItem FromTask(ScheduledTaskRow row, string? publisher)
        => new("task:" + row.TaskName, row.ShortName, publisher, L.T("Zamanlanmış görev"), row.TaskToRun);

    public static StartupItem FromService(string name, string? displayName, string? imagePath, string? publisher)
        => new("service:" + name, string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith('@') ? name : displayName,
            publisher, L.T("Hizmet"), imagePath);

    public static bool IsMicrosoftPublisher(string? publisher)
        => publisher is not null && publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An automatic (Start = 2) Win32 service (Type 0x10/0x20) whose program is outside the
    /// Windows folder — drivers and Windows' own services are not watched.
    /// </summary>
    public static bool IsWatchedService(int? start, int? type, string? imagePath, string systemRoot)
    {
        if (start != 2 || type is not { } t || (t & 0x30) == 0 || string.IsNullOrWhiteSpace(imagePath)) return false;
        var path = RegistryPathResolver.ExtractExecutable(
            imagePath.Replace("%SystemRoot%", systemRoot, StringComparison.OrdinalIgnoreCase), s => s) ?? "";
        var root = systemRoot.TrimEnd('\\') + "\\";
        return !(path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)
                 || path.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase));
    }
}
