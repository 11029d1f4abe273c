using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// schtasks.exe /query /fo LIST çıktısından tek bir görevin bilgisi.
/// </summary>
public sealed record SchtasksTaskInfo(
    string TaskName,
    string Status,
    string TaskToRun,
    string? NextRunRaw,
    DateTimeOffset? NextRun,
    string? ScheduleTypeRaw,
    ScheduleInterval? Interval);

/// <summary>
/// Etiket:değer formatlı (/fo LIST) çıktı için ayrıştırıcı. İngilizce ve Türkçe Windows sürümleri.
/// </summary>
public static class SchtasksListParser
{
    // schtasks çıktısında görülen yerel tarih/saat biçimleri; sırayla denenir.
    private static readonly string[] DateFormats =
    {
        "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm",                     // TR: "30.09.2026 14:30:00"
        "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm tt", // EN-US: "1/15/2026 8:00:00 AM"
        "d/M/yyyy H:mm:ss", "d-M-yyyy H:mm:ss",                  // diğer: "15/01/2026 08:00:00"
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"                // ISO 8601
    };

    /// <summary>schtasks /query LIST çıktısını görev bilgisine çevirir. Görev adı yoksa null.</summary>
    public static SchtasksTaskInfo? Parse(string text, CultureInfo? culture = null)
    {
        var fields = ParseFields(text);
        var taskName = Find(fields, "TaskName", "Görev Adı");
        // Output with no task name, in either label language, yields null rather than a
        // half-filled record.
        if (string.IsNullOrEmpty(taskName)) return null;
        var nextRunRaw = Find(fields, "Next Run Time", "Sonraki Çalışma Zamanı");
        var scheduleTypeRaw = Find(fields, "Schedule Type", "Zamanlama Türü");
        return new SchtasksTaskInfo(
            TaskName: taskName,
            Status: Find(fields, "Status", "Durum"),
            TaskToRun: Find(fields, "Task To Run", "Çalıştırılacak Görev"),
            NextRunRaw: nextRunRaw,
            NextRun: ParseDateTime(nextRunRaw, culture),
            ScheduleTypeRaw: scheduleTypeRaw,
            Interval: ParseInterval(scheduleTypeRaw));
    }

    /// <summary>Etiket:değer gövdesini ayrıştırır; bir etiket ikinci kez görülünce durur (yalnız ilk görev okunur).</summary>
    public static IReadOnlyDictionary<string, string> ParseFields(string text)
    {
        // Labels are case-insensitive, so "TASKNAME" and "TaskName" land on the same key.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return fields;
        foreach (var raw in text.Split('\n'))
        {
            var L = raw.Trim();
            if (L.Length == 0) continue;
            if (!TrySplit(L, out var label, out var value)) continue;
            // A repeated label marks the start of the next task block, so only the first task's
            // fields are returned.
            if (fields.ContainsKey(label)) break; // ilk değer kazanır; sonraki görevde durulur
            fields[label] = value;
        }
        return fields;
    }

    private static bool TrySplit(string line, out string label, out string value)
    {
        // Ayraç, ardından boşluk gelen ya da satırı bitiren ilk iki nokta üst üstedir.
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] != ':') continue;
            // A colon followed by a non-space is part of a value such as "14:30:00", not the label
            // separator; "Next Run Time: 14:30:00" splits after "Time".
            if (i + 1 < line.Length && !char.IsWhiteSpace(line[i + 1])) continue; // saat değerlerinin içindeki iki nokta üst üste
            label = line[..i].Trim();
            value = line[(i + 1)..].Trim();
            // A line starting with ": " has an empty label and is rejected.
            return label.Length > 0;
        }
        label = value = "";
        return false;
    }

    // Önce tam etiket (büyük/küçük harf duyarsız), sonra normalize edilmiş etiket eşleşmesi denenir.
    private static string? Find(IReadOnlyDictionary<string, string> fields, params string[] labels)
    {
        foreach (var k in labels)
            if (fields.TryGetValue(k, out var v)) return v;
        // Normalized matching catches labels with different spacing or punctuation, e.g.
        // "Task-To-Run" and "Task To Run" both become "tasktorun".
        var wanted = new HashSet<string>(labels.Select(Normalize), StringComparer.Ordinal);
        foreach (var (k, v) in fields)
            if (wanted.Contains(Normalize(k))) return v;
        return null;
    }

    /// <summary>Normalizasyon: yalnız ASCII harf ve rakamlar, küçük harfle. "Task To Run" -> "tasktorun".</summary>
    public static string Normalize(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Non-ASCII letters are dropped, not transliterated: "Görev Adı" becomes "grevad".
            if (c < 128 && char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString();
    }

    /// <summary>Tarih/saat metnini çözümler. Boş ya da rakam içermeyen değerlerde (ör. "Devre dışı", "[ERROR]") null.</summary>
    public static DateTimeOffset? ParseDateTime(string? raw, CultureInfo? culture = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();
        // Any value without a digit cannot be a date, so placeholders are rejected before culture
        // parsing can misread them.
        if (!v.Any(char.IsDigit)) return null; // "<Devre dışı>", "<Boş>", "[ERROR]" ve diğer çevrilmiş değerler
        // Önce açık biçimler (sabit kültür), ardından verilen kültür, geçerli kültür ve sabit kültür.
        // Where the culture writes the day first, the month-first formats are tried last, so
        // "05/01/2026" reads as 5 January.
        var dayFirst = (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.ShortDatePattern.TrimStart()
            .StartsWith("d", StringComparison.Ordinal);
        var formats = dayFirst
            ? DateFormats.OrderBy(f => f.StartsWith("M/", StringComparison.Ordinal) ? 1 : 0).ToArray()
            : DateFormats;
        if (DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var e))
            return ToOffset(e);
        // The explicit formats run first so a fixed shape like "30.09.2026 14:30:00" never depends
        // on the caller's culture.
        if (culture is not null && DateTime.TryParse(v, culture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var k1)) return ToOffset(k1);
        if (DateTime.TryParse(v, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var k2)) return ToOffset(k2);
        if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out var k3)) return ToOffset(k3);
        return null;
    }

    /// <summary>
    /// The parsed time is taken as machine-local wall time; the offset is the local zone's offset
    /// at that moment, so a date across a DST change gets its own offset.
    /// </summary>
    private static DateTimeOffset ToOffset(DateTime dt) =>
        new(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified)));

    /// <summary>Zamanlama türü metnini aralığa çevirir (EN: "Weekly/Daily", TR: "Haftalık/Günlük"). Hiçbiri değilse/boşsa null.</summary>
    public static ScheduleInterval? ParseInterval(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Because Normalize drops "ü", "Günlük" becomes "gnlk"; the "gnl" prefix matches it, while
        // "gunl" covers text already written with plain "u".
        var nrm = Normalize(raw); // normalizasyon: "Günlük" -> "gnlk"
        // Prefix checks let suffixed forms such as "weeklyx" or "haftalık" → "haftalk" still
        // match.
        if (nrm.StartsWith("weekly", StringComparison.Ordinal) || nrm.StartsWith("haftal", StringComparison.Ordinal))
            return ScheduleInterval.Weekly;
        if (nrm.StartsWith("daily", StringComparison.Ordinal) || nrm.StartsWith("gnl", StringComparison.Ordinal) ||
            nrm.StartsWith("gunl", StringComparison.Ordinal))
            return ScheduleInterval.Daily;
        return null;
    }
}
