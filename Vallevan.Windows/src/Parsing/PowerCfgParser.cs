using System.Text.RegularExpressions;
using Vallevan.Core.GameMode;

namespace Vallevan.Windows.Parsing;

/// <summary>powercfg çıktı ayrıştırıcıları — saf, test edilebilir.</summary>
public static partial class PowerCfgParser
{
    // "Power Scheme GUID: 381b4222-...  (Balanced) *"  — Türkçe/İngilizce: çıktı dili ayrıştırılırken
    // yalnız GUID + parantez içi ad kullanılır.
    [GeneratedRegex(@"(?<guid>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*(?:\((?<name>.*)\))?\s*(?<active>\*)?\s*$")]
    private static partial Regex SchemeLine();

    /// <summary>
    /// Anchored at both ends, unlike the scheme-line pattern, so a value with anything around the
    /// GUID is rejected.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
    private static partial Regex GuidOnly();

    /// <summary>Tüm planlar; yinelenen GUID'ler ilk görüldüğü sırada tekilleştirilir (OEM duplikatı).</summary>
    public static IReadOnlyList<PowerScheme> ParseList(string? output)
    {
        var list = new List<PowerScheme>();
        if (string.IsNullOrWhiteSpace(output)) return list;
        foreach (var raw in output.Split('\n'))
        {
            // Output split on '\n' keeps a trailing '\r' on Windows lines; it must go before the
            // end-anchored match.
            var line = raw.TrimEnd('\r');
            var m = SchemeLine().Match(line);
            if (!m.Success) continue;
            var guid = m.Groups["guid"].Value.ToLowerInvariant();
            // GUIDs are lowercased first, so the same plan in different case counts as a duplicate
            // and only its first line is kept.
            if (list.Any(s => s.Guid == guid)) continue;
            // A missing or blank name in parentheses falls back to the GUID.
            var name = m.Groups["name"].Success ? m.Groups["name"].Value.Trim() : guid;
            list.Add(new PowerScheme(guid, name.Length > 0 ? name : guid, m.Groups["active"].Success));
        }
        return list;
    }

    /// <summary>Sadece aktif plan (`powercfg /getactivescheme`).</summary>
    public static PowerScheme? ParseActive(string? output)
    {
        // The active-scheme output holds one scheme line and it carries no '*', so the first match
        // is marked active here.
        var active = ParseList(output).FirstOrDefault();
        return active is null ? null : active with { Active = true };
    }

    /// <summary>Liste zaten Active taşıyorsa değiştirmez; değilse aktif planı işaretler/ekler.</summary>
    public static IReadOnlyList<PowerScheme> WithActive(IReadOnlyList<PowerScheme> list, PowerScheme? active)
    {
        // An input that already has an active entry is returned as is, even if it differs from the
        // given active plan.
        if (active is null || list.Any(s => s.Active)) return list;
        var mutable = list.Select(s => GameModeRules.GuidEquals(s.Guid, active.Guid) ? s with { Active = true } : s)
            .ToList();
        // The active plan is appended when no entry's GUID matches it.
        if (!mutable.Any(s => s.Active))
            mutable.Add(active);
        return mutable;
    }

    public static bool IsValidGuid(string? guid) => guid is not null && GuidOnly().IsMatch(guid);

    /// <summary>setactive argüman dizisi. GUID format doğrulamalı (enjeksiyon önlemi).</summary>
    public static string[] SetActiveArgs(string guid)
    {
        // Only a bare GUID reaches the argument array, so nothing else can be passed to powercfg.
        if (!IsValidGuid(guid))
            throw new ArgumentException("Geçersiz güç planı GUID'i: " + guid, nameof(guid));
        return ["/setactive", guid];
    }
}
