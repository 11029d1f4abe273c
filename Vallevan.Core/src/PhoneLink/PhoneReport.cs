using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// A snapshot in words — for the popup and the app page.
/// </summary>
public static class PhoneReport
{
    /// <summary>The health band in words.</summary>
    public static string BandText(string band) => band switch
    {
        "good" => L.T("iyi durumda"),
        "fair" => L.T("birkaç küçük konu"),
        "attention" => L.T("bakmak iyi olur"),
        _ => band,
    };

    /// <summary>Battery health by the platform's code.</summary>
    public static string BatteryHealthText(string? health) => health switch
    {
        "good" => L.T("iyi"),
        "overheat" => L.T("aşırı ısınmış"),
        "dead" => L.T("ölü"),
        "over_voltage" => L.T("aşırı gerilim"),
        "cold" => L.T("soğuk"),
        "failure" => L.T("arızalı"),
        _ => L.T("bilinmiyor"),
    };

    /// <summary>The main line: score, band, and what it is built of.</summary>
    public static string HealthLine(PhoneSnapshot s)
    {
        var head = L.T($"Sağlık {s.HealthScore}/100 · {BandText(s.HealthBand)}");
        var counts = new List<string>();
        if (s.WarningCount > 0)
            counts.Add(L.T($"{s.WarningCount} uyarı"));
        if (s.SuggestionCount > 0)
            counts.Add(L.T($"{s.SuggestionCount} öneri"));
        // Zero counts are left out, so a clean phone shows only the score and band.
        return counts.Count == 0 ? head : $"{head} · {string.Join(", ", counts)}";
    }

    /// <summary>Storage in one line.</summary>
    public static string? StorageLine(PhoneSnapshot s)
    {
        // A missing value or a zero or negative total yields no line, so the division below never
        // runs on zero; a negative used value is not checked.
        if (s.StorageUsedBytes is not { } used || s.StorageTotalBytes is not { } total || total <= 0)
            return null;
        // Multiply as double before dividing so the long never overflows; 3 of 64 GB gives 4.6875,
        // shown as 5 percent.
        var percent = (int)Math.Round(used * 100d / total);
        return L.T($"{SizeFormatter.Format(used)} / {SizeFormatter.Format(total)} kullanılıyor (%{percent})");
    }

    /// <summary>Battery in one line — whatever the phone reported.</summary>
    public static string? BatteryLine(PhoneSnapshot s)
    {
        var parts = new List<string>();
        if (s.BatteryLevel is { } level)
            parts.Add(L.Percent(level.ToString(L.Culture)));
        // An unknown health code still adds a part, read as unknown, whereas a null code adds
        // none.
        if (s.BatteryHealth is not null)
            parts.Add(BatteryHealthText(s.BatteryHealth));
        if (s.BatteryTemperatureC is { } temperature)
            parts.Add($"{temperature.ToString("0.#", L.Culture)} °C");
        if (s.BatteryCycleCount is { } cycles)
            parts.Add(L.T($"{cycles} döngü"));
        if (s.BatteryCapacityMah is { } capacity)
            parts.Add(L.T($"~{capacity:N0} mAh (tahmini)"));
        // Null when the phone reported no battery facts at all, so the caller skips the whole
        // line.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Last scan and what it could give back.</summary>
    public static string ScanLine(PhoneSnapshot s, DateTimeOffset now)
    {
        if (s.LastScanAt is not { } at)
            return L.T("Telefonda henüz tarama yapılmadı");
        var line = L.T($"Son tarama {TimeFormatter.Relative(at, now)}");
        // A missing reclaimable size adds nothing, while zero says there is nothing to clean; the
        // two differ on purpose.
        if (s.ReclaimableBytes is { } reclaimable)
            line += " · " + (reclaimable > 0
                ? L.T($"{SizeFormatter.Format(reclaimable)} temizlenebilir")
                : L.T("temizlenecek bir şey yok"));
        return line;
    }

    /// <summary>Android and Vallevan on the phone.</summary>
    public static string SystemLine(PhoneSnapshot s)
    {
        // The patch appears only when it parses as yyyy-MM-dd in the invariant culture; any other
        // text drops it instead of failing.
        if (s.SecurityPatch is { } patch
            && DateOnly.TryParseExact(patch, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            return L.T($"Android {s.AndroidVersion} · yama {date:dd.MM.yyyy} · Vallevan {s.VallevanVersion}");
        }
        // Built by concatenation, so this fallback is never passed through L.T.
        return "Android " + s.AndroidVersion + " · Vallevan " + s.VallevanVersion;
    }

    /// <summary>Cold apps — only when the phone could count them.</summary>
    public static string? UnusedAppsLine(PhoneSnapshot s) => s.UnusedAppCount switch
    {
        null => null,
        0 => L.T("Kullanılmayan uygulama yok"),
        var count => L.T($"{count} kullanılmayan uygulama"),
    };

    /// <summary>
    /// Every line for the popup, in order — the health line, the findings with
    /// their mark, then the facts.
    /// </summary>
    public static IReadOnlyList<string> Lines(PhoneSnapshot s, DateTimeOffset now)
    {
        var lines = new List<string> { HealthLine(s) };
        // Findings keep the phone's order; warnings get the exclamation mark, others a dot.
        foreach (var finding in s.Findings)
            lines.Add((finding.IsWarning ? "  ! " : "  · ") + finding.Title);
        // Storage, battery and unused apps are optional lines, while scan and system are always
        // present.
        if (StorageLine(s) is { } storage) lines.Add(L.T($"Depolama: {storage}"));
        if (BatteryLine(s) is { } battery) lines.Add(L.T($"Pil: {battery}"));
        lines.Add(ScanLine(s, now));
        if (UnusedAppsLine(s) is { } unused) lines.Add(unused);
        lines.Add(SystemLine(s));
        return lines;
    }

    /// <summary>One history row: when, what it scored, storage fill, battery level and temperature.</summary>
    public static string HistoryLine(ReceivedSnapshot r)
    {
        var s = r.Snapshot;
        var sb = new StringBuilder();
        // ReceivedAt is turned to the desktop's local time before formatting.
        sb.Append(L.T($"{r.ReceivedAt.ToLocalTime():dd.MM.yyyy HH:mm}"));
        sb.Append($" · {s.HealthScore}/100");
        // Same percent rule as StorageLine, so a history row and the popup round alike.
        if (s.StorageUsedBytes is { } used && s.StorageTotalBytes is { } total && total > 0)
            sb.Append(" · ").Append(L.T($"depolama %{(int)Math.Round(used * 100d / total)}"));
        if (s.BatteryLevel is { } level)
            sb.Append(" · ").Append(L.T($"pil %{level}"));
        if (s.BatteryTemperatureC is { } temperature)
            sb.Append($" · {temperature.ToString("0.#", L.Culture)} °C");
        return sb.ToString();
    }

    /// <summary>What is, and is not, in the snapshot.</summary>
    public static string PrivacyNote =>
        L.T("Telefon yalnızca şunları gönderir: model, Android sürümü ve yaması, Vallevan sürümü, sağlık puanı ve puanı düşüren konuların başlıkları, depolama doluluğu, pil durumu, son tarama ve kullanılmayan uygulama sayısı. Uygulama adı, dosya, konum ya da kimlik yok. Bu bilgisayar bunları yalnızca gösterir ve saklar (son 30 özet); hiçbir yere iletmez.");
}
