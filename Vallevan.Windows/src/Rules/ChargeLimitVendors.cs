/*
 * Works out where a laptop's battery charge-limit setting lives and turns that into a health check
 * for the battery group. StartAppsScript builds a PowerShell command that lists the Start-menu
 * apps whose names match any entry in the Known table and prints them as JSON. ParseStartApps
 * turns that output into StartApp records, Detect matches them against Known (or falls back to the
 * manufacturer), and Check builds the finding text and actions. Each step takes the previous
 * step's result, so they run in that order.
 */
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

public static class ChargeLimitVendors
{
    /// <summary>
    /// Every HealthCheck that Check returns uses this id, whichever of its three branches is taken.
    /// </summary>
    public const string FindingId = "charge-limit";

    // Üreticiye göre şarj sınırı ayarının yaşadığı yerler.
    private static readonly (string Vendor, string[] Makers, (string Match, string Name)[] Apps, string Where, string StoreQuery)[] Known =
    [
        ("Lenovo", ["LENOVO"],
            [("Vantage", "Lenovo Vantage")],
            L.N("Cihaz › Güç › Akıllı şarj (şarj eşiği)"), "Lenovo Vantage"),
        ("ASUS", ["ASUSTEK", "ASUS"],
            [("MyASUS", "MyASUS"), ("Armoury Crate", "Armoury Crate")],
            L.N("MyASUS › Özelleştirme › Güç ve Performans › Pil Sağlığı Şarjı; Armoury Crate'te Aygıt › Pil şarj sınırı"), "MyASUS"),
        ("Dell", ["DELL"],
            [("Dell Power Manager", "Dell Power Manager"),
             ("Dell Command | Power Manager", "Dell Command | Power Manager"),
             ("Dell Optimizer", "Dell Optimizer")],
            L.N("Pil Bilgileri › Ayarlar › \"Birincil olarak AC kullanımı\" ya da Özel (şarjı durdurma yüzdesi)"), "Dell Power Manager"),
        ("HP", ["HP", "HEWLETT-PACKARD"],
            [("myHP", "myHP"), ("HP Support Assistant", "HP Support Assistant")],
            L.N("myHP › Güç › Pil sağlığı; birçok modelde BIOS › Advanced › Power Management › Battery Health Manager"), "myHP"),
        ("Samsung", ["SAMSUNG"],
            [("Samsung Settings", "Samsung Settings")],
            L.N("Samsung Settings › Pil ömrünü koru (Pil Koruyucu)"), "Samsung Settings"),
        ("MSI", ["MICRO-STAR", "MSI"],
            [("MSI Center", "MSI Center"), ("Dragon Center", "Dragon Center")],
            L.N("MSI Center › Özellikler › Kullanıcı Senaryosu › Pil Sağlığı Seçeneği"), "MSI Center"),
        ("Acer", ["ACER"],
            [("Acer Care Center", "Acer Care Center"), ("Quick Access", "Acer Quick Access"), ("AcerSense", "AcerSense")],
            L.N("Acer Quick Access / Care Center › Pil şarj sınırı (%80)"), "Acer Care Center"),
        ("Huawei", ["HUAWEI"],
            [("PC Manager", "Huawei PC Manager")],
            L.N("PC Manager › Pil › Akıllı şarj"), "Huawei PC Manager"),
        ("Microsoft", ["MICROSOFT"],
            [("Surface", "Surface")],
            L.N("Surface uygulaması › Pil › Akıllı şarj; bazı modellerde UEFI'de \"Enable Battery Limit\""), "Surface")
    ];

    /// <summary>Başlat menüsünde üreticilerin pil uygulamalarını sorar.</summary>
    public static string StartAppsScript =>
        "$p = '" + string.Join("|", Known.SelectMany(k => k.Apps).Select(a => System.Text.RegularExpressions.Regex.Escape(a.Match))) + "';" +
        " ConvertTo-Json -InputObject @(Get-StartApps | Where-Object { $_.Name -match $p } | Select-Object Name,AppID) -Depth 2";

    /// <summary>
    /// Returns an empty list when JsonOutput.Parse yields null. Entries with an empty Name or AppID
    /// are dropped, so every returned StartApp has both values and can later be launched through
    /// its AppId.
    /// </summary>
    public static IReadOnlyList<StartApp> ParseStartApps(string json)
    {
        using var doc = JsonOutput.Parse(json);
        if (doc is null) return [];
        return JsonOutput.Items(doc.RootElement)
            .Select(e => new StartApp(JsonOutput.Text(e, "Name"), JsonOutput.Text(e, "AppID")))
            .Where(a => a.Name.Length > 0 && a.AppId.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Bu bilgisayarda kurulu "şarj sınırı" araçlarını bulur.
    /// Hiçbiri kurulu değilse üreticiye göre önerilecek uygulamayı döndürür.
    /// </summary>
    public static IReadOnlyList<ChargeTool> Detect(string manufacturer, IEnumerable<StartApp> apps)
    {
        // Known is walked in table order, and each Apps entry takes the first Start app whose name
        // contains its Match text, ignoring case. For example, an app named "Lenovo Vantage"
        // satisfies the "Vantage" match. One vendor can yield several tools, and a display name
        // already in the list is not added twice.
        var found = new List<ChargeTool>();
        var installed = apps.ToList();
        foreach (var (vendor, _, appList, where, storeQuery) in Known)
        {
            foreach (var (match, name) in appList)
            {
                var app = installed.FirstOrDefault(a => a.Name.Contains(match, StringComparison.OrdinalIgnoreCase));
                if (app is null) continue;
                if (found.All(t => t.AppName != name))
                    found.Add(new ChargeTool(vendor, name, where, storeQuery) { AppId = app.AppId });
            }
        }
        // Installed tools win outright, and the manufacturer is then not consulted at all.
        if (found.Count > 0) return found;

        // A null or blank manufacturer returns the empty list. Otherwise the maker string is
        // upper-cased so it can be compared ordinally with the upper-case prefixes. For example,
        // "ASUSTeK Computer Inc." becomes "ASUSTEK COMPUTER INC." and matches the ASUS row. The
        // first row with a matching prefix wins.
        var maker = (manufacturer ?? "").Trim().ToUpperInvariant();
        if (maker.Length == 0) return found;
        var brand = Known.FirstOrDefault(k => k.Makers.Any(m => maker.StartsWith(m, StringComparison.Ordinal)));
        // When no row matches, FirstOrDefault on the value tuple gives the default tuple, whose
        // Vendor is null. The suggested tool uses StoreQuery as its app name and gets no AppId.
        if (brand.Vendor is not null)
            found.Add(new ChargeTool(brand.Vendor, brand.StoreQuery, brand.Where, brand.StoreQuery));
        return found;
    }

    public static HealthCheck Check(IReadOnlyList<ChargeTool> tools)
    {
        var title = L.T("Şarj sınırı");
        var universal = L.T("Pili sürekli %100'de tutmak yıpranmayı hızlandırır; %80 civarında durdurmak ömrü uzatır ama tam şarjla kullanım süresini kısaltır.");
        var none = L.T("Windows'ta bütün dizüstüler için genel bir şarj sınırı yoktur ve Vallevan şarjı kendisi sınırlayamaz.");

        // The first installed tool supplies the explanatory sentence, and each installed tool gets
        // its own launch action.
        var tool = tools.FirstOrDefault(t => t.Installed);
        if (tool is not null)
        {
            // "shell:AppsFolder\" followed by the Start AppID opens that app through the shell.
            var actions = tools.Where(t => t.Installed)
                .Select(t => new HealthAction("open-" + t.AppName, L.T($"“{t.AppName}”'i aç"), "shell:AppsFolder\\" + t.AppId))
                .ToList();
            return new HealthCheck(
                FindingId, HealthRules.GroupBattery, title,
                $"{none} {L.T($"Bu bilgisayarda kurulu {tool.AppName} şarjı sınırlayabilir: {L.T(tool.Where)}.")} {universal}",
                Actions: actions);
        }

        // A tool that reaches this point is treated as a suggestion. Its StoreQuery is
        // percent-escaped into a Microsoft Store search URI, so "Dell Power Manager" becomes
        // "Dell%20Power%20Manager".
        var fallback = tools.FirstOrDefault();
        if (fallback is not null)
            return new HealthCheck(
                FindingId, HealthRules.GroupBattery, title,
                $"{none} {L.T($"{fallback.Vendor} dizüstülerinde bu ayar {fallback.AppName} uygulamasındadır ({L.T(fallback.Where)}); Microsoft Store'dan kurulabilir.")} {universal}",
                Actions: [new HealthAction("store-" + fallback.AppName, L.T("Microsoft Store'da ara"), "ms-windows-store://search/?query=" + Uri.EscapeDataString(fallback.StoreQuery))]);

        // An empty tool list gives generic BIOS/UEFI advice with no actions.
        return new HealthCheck(
            FindingId, HealthRules.GroupBattery, title,
            $"{none} {L.T("Üreticinizin destek uygulamasına ya da BIOS/UEFI ayarlarına (\"Battery Health\", \"Charge Limit\") bakın.")} {universal}");
    }
}
