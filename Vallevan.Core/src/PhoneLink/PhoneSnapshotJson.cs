/*
 * Defines the wire format exchanged with phones and turns incoming UTF-8 bodies into checked
 * snapshots or pair requests. Every parse first goes through Deserialize with StrictOptions, which
 * rejects unknown or duplicate properties, comments, trailing commas, quoted numbers and nesting
 * deeper than 8. A non-null result then runs through Validate or the pair checks, which stop at
 * the first failing rule and return its message. A value is returned only when every check passes.
 * Outgoing JSON uses WriteOptions, which omits null properties and leaves non-ASCII text
 * unescaped.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// Bulgu ya da uyarı tek satır metniyle telefondan gelir.
public sealed record PhoneFinding
{
    [JsonPropertyName("kind")]
    [JsonRequired]
    public string Kind { get; init; } = "";

    [JsonPropertyName("title")]
    [JsonRequired]
    public string Title { get; init; } = "";

    /// <summary>
    /// The comparison is exact and case-sensitive, so any other kind, including KindSuggestion,
    /// gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsWarning => Kind == PhoneSnapshotJson.KindWarning;
}

/// İlk eşleşme isteği.
public sealed record PairRequest
{
    /// <summary>
    /// JsonRequired makes a missing schema fail deserialization, so this default only applies to
    /// requests built in code.
    /// </summary>
    [JsonPropertyName("schema")]
    [JsonRequired]
    public int Schema { get; init; } = 1;

    [JsonPropertyName("code")]
    [JsonRequired]
    public string Code { get; init; } = "";

    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";
}

/// Wire formatı.
public static class PhoneSnapshotJson
{
    public const string KindWarning = "warning";
    public const string KindSuggestion = "suggestion";

    /// <summary>
    /// Also caps the pair request name.
    /// </summary>
    public const int MaxModelLength = 80;
    public const int MaxFindings = 50;
    public const int MaxTitleLength = 120;
    /// <summary>
    /// Inclusive upper bound for both StorageTotalBytes and ReclaimableBytes.
    /// </summary>
    public const long MaxBytes = 1125899906842624L;

    /// <summary>
    /// Validate matches these with default string equality, so "Good" or a null band fails.
    /// </summary>
    public static readonly IReadOnlyList<string> Bands = ["good", "fair", "attention"];

    public static readonly IReadOnlyList<string> BatteryHealths =
    [
        "good", "overheat", "dead", "over_voltage", "cold", "failure", "unknown",
    ];

    public static string Serialize(PhoneSnapshot snapshot) =>
        JsonSerializer.Serialize(snapshot, WriteOptions);

    public static string Serialize(PairRequest request) =>
        JsonSerializer.Serialize(request, WriteOptions);

    /// <summary>
    /// Deserialization errors come back unchanged; otherwise Validate decides. For example, a
    /// well-formed body with healthScore 101 returns (null, "healthScore 0–100 olmalı.").
    /// </summary>
    public static (PhoneSnapshot? Snapshot, string? Error) Parse(ReadOnlySpan<byte> utf8)
    {
        var (raw, error) = Deserialize<PhoneSnapshot>(utf8);
        if (raw is null)
        {
            return (null, error);
        }

        error = Validate(raw);
        return error is null ? (raw, null) : ((PhoneSnapshot?)null, error);
    }

    /// <summary>
    /// An empty string encodes to an empty span and yields the empty-body message.
    /// </summary>
    public static (PhoneSnapshot? Snapshot, string? Error) Parse(string json) =>
        Parse(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// The checks run in order: schema, then code, then name, and only the first failure is
    /// reported.
    /// </summary>
    public static (PairRequest? Request, string? Error) ParsePair(ReadOnlySpan<byte> utf8)
    {
        var (raw, error) = Deserialize<PairRequest>(utf8);
        if (raw is null)
        {
            return (null, error);
        }

        if (raw.Schema != 1)
        {
            return (null, $"Desteklenmeyen sürüm: {raw.Schema}.");
        }

        if (!IsCode(raw.Code))
        {
            return ((PairRequest?)null, "Kod 6 rakam olmalı.");
        }

        error = TextError(raw.Name, "name", 1, MaxModelLength);
        return error is null ? (raw, null) : ((PairRequest?)null, error);
    }

    /// Tam olarak 6 rakam.
    public static bool IsCode(string? code)
    {
        // Only the ASCII characters '0' to '9' count, so "012345" passes while null, five digits,
        // or digits from other scripts fail.
        return code is { Length: 6 } && code.All(static c => c is >= '0' and <= '9');
    }

    /// Reddetme açıkça yazılır, `Converters` listesi ya da `JsonElement` alanı yok.
    public static readonly JsonSerializerOptions StrictOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
    };

    public static readonly JsonSerializerOptions WriteOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// An empty span is rejected before the serializer runs. A literal JSON null also yields the
    /// empty-body message. Exception types not listed here are not caught.
    /// </summary>
    private static (T? Value, string? Error) Deserialize<T>(ReadOnlySpan<byte> utf8)
        where T : class
    {
        if (utf8.IsEmpty)
        {
            return ((T?)null, "Gövde boş.");
        }

        try
        {
            var value = JsonSerializer.Deserialize<T>(utf8, StrictOptions);
            return value is null ? ((T?)null, "Gövde boş.") : (value, null);
        }
        catch (JsonException e)
        {
            // Keeps only the text before the first period, so any detail after it, such as a
            // "$.field" path, is cut off.
            return ((T?)null, "JSON geçersiz: " + e.Message.Split('.')[0]);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return ((T?)null, "JSON geçersiz.");
        }
    }

    /// `Parse` ile aynı kuralları deserialize'sız çalıştırır.
    public static string? Validate(PhoneSnapshot s)
    {
        if (s.Schema != 1)
        {
            return $"Desteklenmeyen sürüm: {s.Schema}.";
        }

        var badModel = TextError(s.Model, "model", 1, MaxModelLength);
        if (badModel is not null)
        {
            return badModel;
        }

        var badAndroidVersion = TextError(s.AndroidVersion, "androidVersion", 1, 16);
        if (badAndroidVersion is not null)
        {
            return badAndroidVersion;
        }

        var badVallevanVersion = TextError(s.VallevanVersion, "vallevanVersion", 1, 32);
        if (badVallevanVersion is not null)
        {
            return badVallevanVersion;
        }

        // Optional, but when present it must be exactly four-digit year, two-digit month and
        // two-digit day. A well-formed string naming a day that does not exist also fails.
        if (s.SecurityPatch is not null &&
            !DateOnly.TryParseExact(s.SecurityPatch, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            return "securityPatch YYYY-AA-GG olmalı.";
        }

        // The bounds are inclusive: 0 and 100 both pass.
        if (s.HealthScore is < 0 or > 100)
        {
            return "healthScore 0–100 olmalı.";
        }

        if (!Bands.Contains(s.HealthBand))
        {
            return "healthBand bilinmiyor.";
        }

        // Both counts are bounded on their own and are never compared with the number of entries
        // in Findings.
        if (s.WarningCount is < 0 or > 1000 || s.SuggestionCount is < 0 or > 1000)
        {
            return "Bulgu sayıları sınır dışında.";
        }

        if (s.Findings is null)
        {
            return "findings eksik.";
        }

        // Exactly 50 entries pass and 51 fail; each entry's kind and title are then checked in
        // turn.
        if (s.Findings.Count > MaxFindings)
        {
            return $"En çok {MaxFindings} bulgu başlığı gönderilebilir.";
        }

        foreach (var f in s.Findings)
        {
            if (f is null)
            {
                return "findings içinde boş öğe.";
            }

            if (f.Kind != KindWarning && f.Kind != KindSuggestion)
            {
                return "Bulgu türü warning ya da suggestion olmalı.";
            }

            var badTitle = TextError(f.Title, "title", 1, MaxTitleLength);
            if (badTitle is not null)
            {
                return badTitle;
            }
        }

        // Either both storage values are present or both are absent, so the range check below
        // never sees only one of them.
        if (s.StorageUsedBytes.HasValue != s.StorageTotalBytes.HasValue)
        {
            return "storageUsedBytes ve storageTotalBytes birlikte gelmeli.";
        }

        // With total 100, used 0 to 100 passes while used 120 fails, and a total of 0 fails.
        if (s.StorageTotalBytes is { } total &&
            (total is <= 0 or > MaxBytes || s.StorageUsedBytes is < 0 || s.StorageUsedBytes > total))
        {
            return "Depolama değerleri sınır dışında.";
        }

        if (s.BatteryLevel is < 0 or > 100)
        {
            return "batteryLevel 0–100 olmalı.";
        }

        if (s.BatteryHealth is not null && !BatteryHealths.Contains(s.BatteryHealth))
        {
            return "batteryHealth bilinmiyor.";
        }

        // °C cinsinden gönderilir.
        if (s.BatteryTemperatureC is { } tc && (double.IsNaN(tc) || tc is < -40 or > 120))
        {
            return "batteryTemperatureC sınır dışında.";
        }

        if (s.BatteryCycleCount is < 0 or > 100000)
        {
            return "batteryCycleCount sınır dışında.";
        }

        // Unlike the other counters, the minimum here is 1, so 0 mAh is rejected.
        if (s.BatteryCapacityMah is < 1 or > 100000)
        {
            return "batteryCapacityMah sınır dışında.";
        }

        if (s.ReclaimableBytes is < 0 or > MaxBytes)
        {
            return "reclaimableBytes sınır dışında.";
        }

        if (s.UnusedAppCount is < 0 or > 10000)
        {
            return "unusedAppCount sınır dışında.";
        }

        return null;
    }

    /// <summary>
    /// Length is counted in UTF-16 code units, so a character outside the Basic Multilingual Plane
    /// counts as two. Control and Unicode format characters such as zero-width or direction marks
    /// are checked before blankness, so a tab-only value gets the control-character message. A
    /// string of two spaces passes the length check but fails the trim check.
    /// </summary>
    private static string? TextError(string? value, string name, int min, int max)
    {
        if (value is null || value.Length < min || value.Length > max)
        {
            return $"{name} {min}–{max} karakter olmalı.";
        }

        if (value.Any(static c =>
                char.IsControl(c) ||
                CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
        {
            return name + " denetim karakteri içeremez.";
        }

        if (value.Trim().Length == 0)
        {
            return name + " boş olamaz.";
        }

        return null;
    }
}
