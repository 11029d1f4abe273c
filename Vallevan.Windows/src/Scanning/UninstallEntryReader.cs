using System.Globalization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// Dağınık Uninstall verisini tek düzgün listeye topla.
/// Üç noktayı birden ele alır:
/// - HKLM + <c>WOW6432Node</c> + HKCU — Kayıt Defteri 32-bit ve per-user ayrı root'lar.
/// - <c>InstallDate</c> ad-hoc biçimleri (<c>yyyyMMdd</c>, <c>yyyy-MM-dd</c>, ...) — toleranslı parse.
/// - Update/Hotfix/SystemComponent/ParentKeyName/<c>NoRemove</c> benzeri ipuçlarıyla dürüst işaretlemek.
/// </summary>
public static class UninstallEntryReader
{
    /// <summary>
    /// Order matters: the first location to yield a fingerprint wins, so 64-bit machine entries
    /// shadow their 32-bit and per-user copies.
    /// </summary>
    private static readonly (RegistryRoot Root, string Path)[] Locations =
    [
        (RegistryRoot.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryRoot.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryRoot.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    private static readonly string[] DateFormats = ["yyyyMMdd", "yyyy-MM-dd", "dd.MM.yyyy", "MM/dd/yyyy", "yyyy/MM/dd", "d.M.yyyy"];

    /// <summary>
    /// Üç kök ağacı tara, yinelenmiş girdileri (<c>WOW6432Node</c>/HKCU kopyaları) tekle.
    /// <paramref name="includeHidden"/>=<c>false</c> (varsayılan): SystemComponent=1 veya ParentKeyName dolu olan girdileri atla.
    /// </summary>
    public static IReadOnlyList<InstalledProgram> Read(IRegistry registry, bool includeHidden = false)
    {
        var result = new List<InstalledProgram>();
        // HKLM ve HKCU farklı yolları okur; aynı paketi ikinci kez listeye koymaktansa
        // görünen ad + sürüm + kurulum yolu üçlüsüyle eşleşenleri tek satıra indirgiyoruz.
        var seenFingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (root, path) in Locations)
        {
            foreach (var name in registry.GetSubKeyNames(root, path))
            {
                var sub = path + "\\" + name;

                var rawDisplayName = registry.GetString(root, sub, "DisplayName");
                var displayName = rawDisplayName?.Trim();
                // Entries without a display name, or with only whitespace, are never listed.
                if (string.IsNullOrEmpty(displayName))
                    continue;

                var isSystemComponent = registry.GetInt32(root, sub, "SystemComponent").GetValueOrDefault() == 1;
                var parentKeyName = registry.GetString(root, sub, "ParentKeyName");

                // With includeHidden, system components and child entries are kept and flagged
                // instead of skipped.
                if (!includeHidden && (isSystemComponent || !string.IsNullOrEmpty(parentKeyName)))
                    continue;

                // Windows Update/servis-paketi/hotfix ham girdilerini "kullanıcının kurduğu uygulama"
                // sınıflamasından çıkar.
                var releaseType = registry.GetString(root, sub, "ReleaseType");
                // ReleaseType matching is exact and case-sensitive; any other spelling passes
                // through as a normal program.
                if (releaseType is "Update" or "Security Update" or "Hotfix" or "Service Pack" or "Update Rollup")
                    continue;

                var version = registry.GetString(root, sub, "DisplayVersion")?.Trim();
                var location = registry.GetString(root, sub, "InstallLocation")?.Trim();
                // Dedup key is name, version and location joined by '|', compared ignoring case;
                // entries differing only in registry root or key name collapse to one, and a
                // missing version or location counts as empty.
                var fingerprint = $"{displayName}|{version}|{location}";
                // Duplicates are dropped only after the hidden and update filters, so a filtered
                // entry never claims a fingerprint.
                if (!seenFingerprints.Add(fingerprint))
                    continue;

                var sizeKb = registry.GetInt32(root, sub, "EstimatedSize");

                result.Add(new InstalledProgram(
                    Root: root,
                    Key: sub,
                    KeyName: name,
                    DisplayName: displayName,
                    Version: version,
                    Publisher: registry.GetString(root, sub, "Publisher")?.Trim(),
                    InstallDate: ParseInstallDate(registry.GetString(root, sub, "InstallDate")),
                    SizeBytes: sizeKb is > 0 ? sizeKb.Value * 1024L : 0,
                    InstallLocation: string.IsNullOrWhiteSpace(location) ? null : WinPath.Clean(location),
                    UninstallString: registry.GetString(root, sub, "UninstallString"),
                    QuietUninstallString: registry.GetString(root, sub, "QuietUninstallString"),
                    WindowsInstaller: registry.GetInt32(root, sub, "WindowsInstaller").GetValueOrDefault() == 1,
                    DisplayIcon: registry.GetString(root, sub, "DisplayIcon"))
                {
                    IsSystemComponent = isSystemComponent,
                    ParentKeyName = string.IsNullOrWhiteSpace(parentKeyName) ? null : parentKeyName.Trim(),
                    NoRemove = registry.GetInt32(root, sub, "NoRemove").GetValueOrDefault() == 1,
                });
            }
        }

        // Sorting happens after dedup, so the sort order does not affect which duplicate survives.
        return result
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// <c>InstallDate</c> için tolere parse — Kayıt Defteri'nde bazen <c>yyyyMMdd</c> 8 hane, bazen ISO tire ile,
    /// bazen bölgesel format geçer. Tanınmazsa <c>null</c>.
    /// </summary>
    public static DateTimeOffset? ParseInstallDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Formats are tried in order against the trimmed text; "20240131" and "31.01.2024" both
        // give the same local date at midnight.
        if (DateTime.TryParseExact(value.Trim(), DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var date))
            return new DateTimeOffset(date);

        return null;
    }
}
