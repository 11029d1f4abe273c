using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Vallevan.App.Resources;
using Vallevan.Core.Localization;

namespace Vallevan.App.Converters;

/// <summary>Shared value converters of the views.</summary>
public static class Converters
{
    /// <summary>Icon key (page key or module id) to its path geometry; unknown keys get a sparkle.</summary>
    public static readonly IValueConverter Icon = new FuncValueConverter<string?, Geometry>(key => key?.ToLowerInvariant() switch
    {
        "dashboard" or "pano" => Icons.Dashboard,
        "settings" or "ayarlar" => Icons.Settings,
        "changes" or "degisiklikler" or "history" => Icons.History,
        "downloads" or "indirmeler" => Icons.Download,
        "disk" or "diskopt" => Icons.HardDisk,
        "largefiles" => Icons.FileLarge,
        "duplicates" => Icons.ContentCopy,
        "emptyfolders" => Icons.Folder,
        "junk" => Icons.DeleteSweep,
        "startup" or "gamemode" => Icons.Rocket,
        "processes" or "performance" => Icons.Speedometer,
        "services" or "repair" => Icons.Settings,
        "uninstall" or "packages" or "migration" or "drivers" => Icons.Package,
        "privacy" or "antitracking" or "passwords" or "passwordcheck" => Icons.ShieldLock,
        "security" or "network" => Icons.ShieldCheck,
        "dns" => Icons.Globe,
        "backup" => Icons.FolderOpen,
        "systeminfo" or "sysinfo" => Icons.Info,
        "crashes" or "crashhistory" => Icons.Alert,
        "shredder" => Icons.Delete,
        "temperature" => Icons.Thermometer,
        _ => Icons.Sparkle,
    });

    /// <summary>
    /// A saved setting value (kept in Turkish) shown in the UI language; the parameter, when given, is its
    /// <see cref="L.C"/> context.
    /// </summary>
    public static readonly IValueConverter Setting = new FuncValueConverter<string?, string?, string?>((value, context) =>
        value is null ? null : context is null ? L.T(value) : L.C(context, value));
}
