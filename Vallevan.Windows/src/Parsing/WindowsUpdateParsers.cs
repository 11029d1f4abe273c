using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>Windows Update sürücü aramasının sonucu.</summary>
/// <param name="Offers">Bulunan teklifler; <see langword="null"/> aramanın başarısız olduğunu belirtir.</param>
/// <param name="HResult">Başarısızlıkta bildirilen HRESULT.</param>
/// <param name="Error">Başarısızlık açıklaması.</param>
public sealed record WuSearchResult(
    IReadOnlyList<WuDriverOffer>? Offers,
    int? HResult,
    string? Error)
{
    /// <summary>Arama başarıyla tamamlandı.</summary>
    public bool Succeeded => Offers is not null;

    /// <summary>Başarısız arama sonucu.</summary>
    /// <param name="hresult">HResult varsa içerir.</param>
    /// <param name="error">Açıklama.</param>
    /// <returns>Başarısız sonuç.</returns>
    public static WuSearchResult Failed(int? hresult, string? error) =>
        new(null, hresult, error);
}

/// <summary>Tek bir indirme/kurma işleminin sonucu.</summary>
/// <param name="UpdateId">İstenen güncelleme kimliği.</param>
/// <param name="Found"><see langword="false"/> ise güncelleme aramada bulunamadı.</param>
/// <param name="EulaBlocked">Kabul edilmemiş lisans sözleşmesi kurmayı engelledi.</param>
/// <param name="DownloadCode">İndirme sonuç kodu.</param>
/// <param name="DownloadHResult">İndirme HRESULT'i.</param>
/// <param name="InstallCode">Kurma sonuç kodu.</param>
/// <param name="InstallHResult">Kurma HRESULT'i.</param>
/// <param name="RebootRequired">Sistemin yeniden başlatılması gerekiyor.</param>
/// <param name="HResult">Aracın bildirdiği genel HRESULT.</param>
/// <param name="Error">Başarısızlık açıklaması.</param>
public sealed record WuInstallOutcome(
    string UpdateId,
    bool Found,
    bool EulaBlocked,
    int? DownloadCode,
    int? DownloadHResult,
    int? InstallCode,
    int? InstallHResult,
    bool RebootRequired,
    int? HResult,
    string? Error)
{
    /// <summary>
    /// Installed treats both of these install codes as success, so any other code, or a missing
    /// one, means the update did not install.
    /// </summary>
    public const int ResultSucceeded = 2;
    public const int ResultSucceededWithErrors = 3;

    /// <summary>Kurma başarıyla ya da hatalarla tamamlandı.</summary>
    public bool Installed =>
        InstallCode is ResultSucceeded or ResultSucceededWithErrors;

    /// <summary>İşlemi tamamlayamayan sonuç.</summary>
    /// <param name="updateId">Güncelleme kimliği.</param>
    /// <param name="error">Açıklama.</param>
    /// <param name="hresult">HRESULT varsa.</param>
    /// <returns>Başarısız sonuç.</returns>
    public static WuInstallOutcome Failure(string updateId, string error, int? hresult = null) =>
        new(updateId, false, false, null, null, null, null, false, hresult, error);
}

/// <summary>Windows Update yardımcı aracının JSON çıktısını ayrıştırır; süreç çalıştırmaz, aynı
/// girdiden aynı sonucu verir.</summary>
public static partial class WindowsUpdateDriverParser
{
    /// <summary>
    /// Accepts two to five dot-separated numeric groups, so "1.2" and "10.0.19041.1" match but a
    /// bare "31" does not.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+){1,4}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    /// <summary>Teklif başlığından sürüm dizesi.</summary>
    /// <param name="title">Başlık.</param>
    /// <returns>Sürüm dizesi; bulunmazsa <see langword="null"/>.</returns>
    public static string? VersionFromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;

        // Splitting on " - " with trimming turns "Vendor - Display - 31.0.15.1234" into three
        // parts, the last of which is the version.
        var parts = title.Split(" - ",
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Scans from the end and stops before index 0, so the first segment is never taken as the
        // version even if it looks numeric.
        for (var i = parts.Length - 1; i >= 1; i--)
        {
            if (VersionRegex().IsMatch(parts[i]))
                return parts[i];
        }

        return null;
    }

    /// <summary>Güncelleme görünümlerinden geçerli, yinelenmeyen sürücü tekliflerini kurar.</summary>
    /// <param name="views">Toplanan güncelleme görünümleri.</param>
    /// <returns>Doğrulanmış, yinelenmeyen teklifler.</returns>
    public static IReadOnlyList<WuDriverOffer> FromViews(IEnumerable<IWuaUpdateView> views)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var offers = new List<WuDriverOffer>();

        foreach (var view in views)
        {
            var rawId = (view.UpdateId ?? "").Trim();
            // Only the hyphenated "D" form is accepted; braced or unhyphenated ids are dropped
            // rather than normalised.
            if (!Guid.TryParseExact(rawId, "D", out var guid))
                continue;

            // Re-formatting the parsed Guid gives one canonical spelling, so the same id in
            // different letter case is caught by the set below.
            var id = guid.ToString("D");
            // The first view with a given id wins; later duplicates are skipped.
            if (!seen.Add(id))
                continue;

            var title = (view.Title ?? "").Trim();
            offers.Add(new WuDriverOffer(
                UpdateId: id,
                Title: title,
                DriverClass: (view.DriverClass ?? "").Trim(),
                Manufacturer: (view.DriverManufacturer ?? "").Trim(),
                Model: (view.DriverModel ?? "").Trim(),
                Provider: (view.DriverProvider ?? "").Trim(),
                HardwareId: (view.DriverHardwareId ?? "").Trim(),
                DriverDate: view.DriverVerDate,
                Version: VersionFromTitle(title),
                DownloadBytes: Math.Max(0, view.MaxDownloadSize),
                BrowseOnly: view.BrowseOnly,
                IsDownloaded: view.IsDownloaded,
                EulaAccepted: view.EulaAccepted,
                CanRequestUserInput: view.CanRequestUserInput,
                RebootBehavior: view.RebootBehavior,
                DeviceProblem: view.DeviceProblemNumber));
        }

        // Sıralama deterministiktir: önce isteğe bağlı olmayanlar, sonra model, en sonunda kimlik.
        return offers.OrderBy(o => o.IsOptional)
            .ThenBy(o => o.DisplayModel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.UpdateId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Arama çıktısını ayrıştırır.</summary>
    /// <param name="stdout">Aracın stdout çıktısı.</param>
    /// <returns>Arama sonucu; okunamayan ya da başarısız çıktı başarısız sonuç verir.</returns>
    public static WuSearchResult ParseSearch(string stdout)
    {
        // A null document means the output could not be read as JSON, and it is reported as a
        // failed search.
        using var document = JsonOutput.Parse(stdout);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return WuSearchResult.Failed(null,
                Vallevan.Core.Localization.L.T("Windows Update arama sonucu okunamadı."));
        }

        var root = document.RootElement;
        // A missing or false "ok" counts as failure, so output that lacks the flag never yields
        // offers.
        if (!Bool(root, "ok"))
        {
            var message = JsonOutput.Text(root, "error");
            // An empty error text becomes null so that callers can tell "no message" from a
            // message.
            return WuSearchResult.Failed(Int(root, "hresult"), message.Length > 0 ? message : null);
        }

        var views = new List<IWuaUpdateView>();
        if (JsonOutput.Property(root, "updates") is { } updates)
        {
            foreach (var node in JsonOutput.Items(updates))
            {
                if (node.ValueKind == JsonValueKind.Object)
                    views.Add(new JsonWuaUpdate(node.Clone()));
            }
        }

        // A successful search with no "updates" array returns an empty offer list, not a failure,
        // because Succeeded only checks for null.
        return new WuSearchResult(FromViews(views), null, null);
    }

    /// <summary>Kurma çıktısını ayrıştırır.</summary>
    /// <param name="updateId">Kurulması istenen güncelleme kimliği.</param>
    /// <param name="stdout">Aracın stdout çıktısı.</param>
    /// <returns>Kurma sonucu; okunamayan çıktı başarısızlık olarak döner.</returns>
    public static WuInstallOutcome ParseInstall(string updateId, string stdout)
    {
        using var document = JsonOutput.Parse(stdout);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return WuInstallOutcome.Failure(updateId,
                Vallevan.Core.Localization.L.T("Windows Update kurulum sonucu okunamadı."));
        }

        var root = document.RootElement;
        // Unlike a search, an install outcome keeps every field even when an error is present, so
        // partial download or install codes still reach the caller.
        var message = JsonOutput.Text(root, "error");
        return new WuInstallOutcome(
            UpdateId: updateId,
            Found: Bool(root, "found"),
            EulaBlocked: Bool(root, "eulaBlocked"),
            DownloadCode: Int(root, "downloadCode"),
            DownloadHResult: Int(root, "downloadHResult"),
            InstallCode: Int(root, "installCode"),
            InstallHResult: Int(root, "installHResult"),
            RebootRequired: Bool(root, "reboot"),
            HResult: Int(root, "hresult"),
            Error: message.Length > 0 ? message : null);
    }

    /// <summary>Gizleme çıktısını ayrıştırır.</summary>
    /// <param name="stdout">Aracın stdout çıktısı.</param>
    /// <returns>Araç güncellemenin gizlendiğini bildirdiyse <see langword="true"/>.</returns>
    public static bool ParseHidden(string stdout)
    {
        using var document = JsonOutput.Parse(stdout);
        return document is not null && document.RootElement.ValueKind == JsonValueKind.Object &&
            Bool(document.RootElement, "hidden");
    }

    /// <summary>JSON boolean, sayı ya da metin olarak gelebilen alanı boolean'a indirir.</summary>
    /// <param name="obj">Nesne.</param>
    /// <param name="name">Alan adı.</param>
    /// <returns>Boolean ya da okunamayınca <see langword="false"/>.</returns>
    internal static bool Bool(JsonElement obj, string name)
    {
        if (JsonOutput.Property(obj, name) is not { } node)
            return false;

        return node.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(node.GetString(), out var b) && b,
            JsonValueKind.Number => node.TryGetInt64(out var n) && n != 0,
            _ => false,
        };
    }

    /// <summary>JSON tamsayısını 32 bitlik tamsayıya indirir; taşan değer (ör. işaretsiz yazılmış
    /// HRESULT) kırpılarak dönüştürülür.</summary>
    /// <param name="obj">Nesne.</param>
    /// <param name="name">Alan adı.</param>
    /// <returns>Tamsayı ya da yok.</returns>
    internal static int? Int(JsonElement obj, string name) =>
        JsonOutput.Int64(obj, name) is { } value ? (int)value : null;

    /// <summary>driverVerDate alanını tarihe indirir.</summary>
    /// <param name="text">Metin.</param>
    /// <returns>Tarih ya da okunamazsa <see langword="null"/>.</returns>
    internal static DateOnly? Date(string text)
    {
        if (text.Length == 0)
            return null;

        // The exact ISO form is tried first so that the common case avoids culture-dependent
        // general parsing.
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return date;

        // The fallback accepts full timestamps; assuming and adjusting to UTC keeps the date from
        // moving to the previous or next day depending on the machine's time zone.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp)
            ? DateOnly.FromDateTime(stamp)
            : null;
    }
}

/// <summary>Araç çıktısındaki tek bir güncelleme nesnesinin görünümü.</summary>
/// <param name="e">Nesnenin kopyası.</param>
public sealed class JsonWuaUpdate(JsonElement e) : IWuaUpdateView
{
    public string UpdateId => JsonOutput.Text(e, "id");
    public string Title => JsonOutput.Text(e, "title");
    public string DriverClass => JsonOutput.Text(e, "cls");
    public string DriverManufacturer => JsonOutput.Text(e, "manufacturer");
    public string DriverModel => JsonOutput.Text(e, "model");
    public string DriverProvider => JsonOutput.Text(e, "provider");
    public string DriverHardwareId => JsonOutput.Text(e, "hwid");
    public DateOnly? DriverVerDate => WindowsUpdateDriverParser.Date(JsonOutput.Text(e, "date"));
    public long MaxDownloadSize => JsonOutput.Int64(e, "maxSize") ?? 0;
    public bool BrowseOnly => WindowsUpdateDriverParser.Bool(e, "browseOnly");
    public bool IsDownloaded => WindowsUpdateDriverParser.Bool(e, "downloaded");
    // eula alanı yoksa lisans kabul edilmiş sayılır.
    public bool EulaAccepted =>
        JsonOutput.Property(e, "eula") is null || WindowsUpdateDriverParser.Bool(e, "eula");
    public bool CanRequestUserInput => WindowsUpdateDriverParser.Bool(e, "input");
    public int RebootBehavior => WindowsUpdateDriverParser.Int(e, "reboot") ?? 0;
    public int DeviceProblemNumber => WindowsUpdateDriverParser.Int(e, "problem") ?? 0;
}
