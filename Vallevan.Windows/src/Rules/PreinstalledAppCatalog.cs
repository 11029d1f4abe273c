using System.Text.Json;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>Which preinstalled Store apps are offered for removal, and the removal log.</summary>
public static class PreinstalledAppCatalog
{
    // Display names are Turkish keys passed through L.T where shown.
    public static readonly IReadOnlyList<PreinstalledApp> Apps =
    [
        new("king.com.*", "Candy Crush ve benzeri oyunlar", true),
        new("Microsoft.MicrosoftSolitaireCollection", "Microsoft Solitaire Collection", true),
        new("Microsoft.BingNews", "Haberler (MSN)", true),
        new("Microsoft.BingWeather", "Hava Durumu (MSN)", false),
        new("Microsoft.BingSports", "Spor (MSN)", true),
        new("Microsoft.BingFinance", "Finans (MSN)", true),
        new("Microsoft.BingSearch", "Bing Arama", true),
        new("Microsoft.GetHelp", "Yardım Alın", true),
        new("Microsoft.Getstarted", "İpuçları", true),
        new("Microsoft.WindowsFeedbackHub", "Geri Bildirim Merkezi", true),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office) tanıtımı", true),
        new("Microsoft.SkypeApp", "Skype", true),
        new("Microsoft.People", "Kişiler", true),
        new("Microsoft.MixedReality.Portal", "Karma Gerçeklik Portalı", true),
        new("Microsoft.Microsoft3DViewer", "3B Görüntüleyici", true),
        new("Microsoft.ZuneVideo", "Filmler ve TV", false),
        new("Microsoft.ZuneMusic", "Medya Oynatıcı / Groove Müzik", false, "Windows 11'de müzik ve video oynatıcısıdır."),
        new("Microsoft.549981C3F5F10", "Cortana", true),
        new("Clipchamp.Clipchamp", "Clipchamp", false),
        new("Microsoft.Todos", "Microsoft To Do", false),
        new("Microsoft.PowerAutomateDesktop", "Power Automate", false),
        new("Microsoft.WindowsMaps", "Haritalar", false),
        new("Microsoft.XboxApp", "Xbox Konsol Yardımcısı", false, "Xbox oyunları oynamıyorsanız kaldırılabilir."),
        new("MicrosoftTeams", "Microsoft Teams (kişisel)", false),
        new("Microsoft.OutlookForWindows", "Outlook (yeni)", false),
        new("SpotifyAB.SpotifyMusic", "Spotify", false),
        new("Disney.*", "Disney+", true),
    ];

    public static PreinstalledApp? Match(AppxPackage package)
        => !package.IsUserRemovable ? null : Apps.FirstOrDefault(a => a.Name.EndsWith('*')
            ? package.Name.StartsWith(a.Name[..^1], StringComparison.OrdinalIgnoreCase)
            : package.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The installed packages the catalog names, recommended ones first.</summary>
    public static IReadOnlyList<PreinstalledMatch> Select(IEnumerable<AppxPackage> packages)
        => packages.Select(p => Match(p) is { } app ? new PreinstalledMatch(app, p) : null).OfType<PreinstalledMatch>()
            .OrderByDescending(m => m.App.Recommended).ThenBy(m => m.App.DisplayName, StringComparer.CurrentCulture).ToList();

    public static string StoreLink(string familyName) => "ms-windows-store://pdp/?PFN=" + Uri.EscapeDataString(familyName);

    static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Lists the packages with this name in the same JSON shape as the module's list.</summary>
    public static string QueryScript(string name) =>
        "ConvertTo-Json -Compress -InputObject @(Get-AppxPackage -Name " + Quote(name) +
        " | Select-Object Name,PackageFullName,@{n='Version';e={$_.Version.ToString()}},InstallLocation,IsFramework,NonRemovable,SignatureKind)";

    /// <summary>Removes the package for this user only.</summary>
    public static string RemoveScript(string packageFullName) => "Remove-AppxPackage -Package " + Quote(packageFullName);

    /// <summary>The log with this removal added (replacing an older one of the same app); apps installed again drop out.</summary>
    public static IReadOnlyList<RemovedApp> RecordRemoval(IReadOnlyList<RemovedApp> log, RemovedApp record, IEnumerable<string> installedNames)
    {
        var installed = new HashSet<string>(installedNames, StringComparer.OrdinalIgnoreCase);
        return [.. log.Where(a => !a.Name.Equals(record.Name, StringComparison.OrdinalIgnoreCase) && !installed.Contains(a.Name)), record];
    }

    /// <summary>Logged apps not installed now, newest first.</summary>
    public static IReadOnlyList<RemovedApp> Restorable(IReadOnlyList<RemovedApp> log, IEnumerable<string> installedNames)
    {
        var installed = new HashSet<string>(installedNames, StringComparer.OrdinalIgnoreCase);
        return log.Where(a => !installed.Contains(a.Name)).OrderByDescending(a => a.RemovedAt).ToList();
    }

    public static string SerializeRemoved(IReadOnlyList<RemovedApp> log) => JsonSerializer.Serialize(log);

    /// <summary>An absent file (null) or empty text is an empty log; malformed JSON throws JsonException.</summary>
    public static IReadOnlyList<RemovedApp> DeserializeRemoved(string? json)
        => string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<RemovedApp>>(json) ?? [];
}
