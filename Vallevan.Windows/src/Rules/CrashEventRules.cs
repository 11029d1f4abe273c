/*
 * Turns already collected event log records, reliability JSON and dump headers into summaries of
 * blue screens, unexpected shutdowns, application crashes and hangs, boot times and slow boot
 * items. Each entry point filters records by event ID, and mostly by provider too, then reads
 * named fields with positional fallbacks and groups or pairs what remains. BlueScreens pairs WER
 * 1001 and Kernel-Power 41 entries that share a stop code inside SameCrashWindow, and it and Dump
 * turn codes into text through BugCheckCatalog. The number and text helpers at the end keep
 * parsing the same across methods, and nothing is stored between calls.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Olay kayıtlarından mavi ekran, beklenmeyen kapanma, uygulama çökmesi
/// ve yavaş açılış özetleri çıkarır. Hiçbir sistem çağrısı yok.
/// </summary>
public static class CrashEventRules
{
    // ---- sağlayıcılar ---------------------------------------------

    public const string WerSystemProvider = "Microsoft-Windows-WER-SystemErrorReporting";
    public const string KernelPowerProvider = "Microsoft-Windows-Kernel-Power";
    public const string AppErrorProvider = "Application Error";
    public const string AppHangProvider = "Application Hang";

    /// <summary>Açılış gecikmesi olaylarının sağlayıcısı.</summary>
    public const string PerformanceProvider = "Microsoft-Windows-Diagnostics-Performance";
    public const string PerformanceLog = PerformanceProvider + "/Operational";

    /// <summary>Bir dökümün yeni sayıldığı en çok gün.</summary>
    public const int DumpKeepDays = 7;

    /// <summary>
    /// Only the start of the text is anchored, so anything after the optional parameter list is
    /// ignored; "0x0000003b (0xc0000005, 0x0)" gives the code "0x0000003b" and the params
    /// "0xc0000005, 0x0".
    /// </summary>
    private static readonly Regex BugCheckText = new(@"^\s*(?<code>0x[0-9a-fA-F]+)\s*(?:\((?<params>[^)]*)\))?",
                                                     RegexOptions.Compiled);

    /// <summary>
    /// WER 1001 ile Kernel-Power 41 kayıtlarının aynı çökme sayılacağı
    /// en büyük zaman farkı.
    /// </summary>
    public static readonly TimeSpan SameCrashWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Olay günlüğündeki mavi ekranları eşleyip toplar; durdurma kodu
    /// olmayan Kernel-Power 41 kayıtları beklenmeyen kapanma olarak ayrılır.
    /// </summary>
    public static (IReadOnlyList<BlueScreenRecord> Records, IReadOnlyList<UnexpectedShutdownRecord> Shutdowns)
        BlueScreens(IEnumerable<EventRecord> events, DateTimeOffset since)
    {
        // The code is nullable because the WER text may not parse, and the dump path is kept only
        // when it names a .dmp file.
        var wer = new List<(DateTimeOffset At, uint? Code, List<string> Params, string? Dump)>();
        // Holds only Kernel-Power entries with a nonzero stop code; they wait here to be paired
        // with WER entries.
        var power = new List<(DateTimeOffset At, uint Code, List<string> Params)>();
        var shutdowns = new List<UnexpectedShutdownRecord>();
        foreach (var e in events)
        {
            // Records without a timestamp are dropped, and since is inclusive.
            if (e.TimeCreated is not { } at || at < since) continue;
            if (e.EventId == 1001 && e.Provider.Equals(WerSystemProvider, StringComparison.OrdinalIgnoreCase))
            {
                var (code, parameters) = ParseBugCheckText(e.Get("param1") ?? e.At(0));
                var dump = e.Get("param2") ?? e.At(1);
                wer.Add((at, code, parameters,
                         string.IsNullOrEmpty(dump) || !dump.Contains(".dmp", StringComparison.OrdinalIgnoreCase)
                             ? null : dump));
            }
            else if (e.EventId == 41 && e.Provider.Equals(KernelPowerProvider, StringComparison.OrdinalIgnoreCase))
            {
                // A missing or unparseable BugcheckCode becomes 0, so that record is counted as an
                // unexpected shutdown rather than a blue screen.
                var code = ParseNumber(e.Get("BugcheckCode")) ?? 0;
                if (code == 0)
                    // Durdurma kodu 0 = işletim sistemi bunu bir çökme değil,
                    // kapanmanın düzgün yapılmaması sayıyor
                    shutdowns.Add(new UnexpectedShutdownRecord(
                        at,
                        DuringSleep: e.Get("SleepInProgress") is { } sleep && sleep != "0"
                                         && !sleep.Equals("false", StringComparison.OrdinalIgnoreCase),
                        PowerButtonPressed: ParseNumber(e.Get("PowerButtonTimestamp")) is > 0));
                else
                    power.Add((at, (uint)code,
                               Enumerable.Range(1, 4).Select(i => e.Get($"BugcheckParameter{i}"))
                                         .Where(p => p is not null).Select(p => NormalizeHex(p!)).ToList()));
            }
        }

        // WER entries are processed first, so a paired crash takes its dump and parameters from
        // the WER side.
        var blueScreens = new List<BlueScreenRecord>();
        // Indexes of Kernel-Power entries already paired, so that one entry cannot be merged into
        // two WER crashes.
        var used = new HashSet<int>();
        foreach (var w in wer)
        {
            // First fit in event order, not the closest in time. A WER entry with a null code
            // never equals a uint code, so it is never paired.
            int match = -1;
            for (int i = 0; i < power.Count; i++)
                if (!used.Contains(i) && power[i].Code == w.Code
                    && (power[i].At - w.At).Duration() <= SameCrashWindow) { match = i; break; }

            var at = w.At;
            string source = "WER 1001";
            var parameters = w.Params;
            if (match >= 0)
            {
                used.Add(match);
                // The earlier of the two times is kept: WER at 10:05 and Kernel-Power at 10:00,
                // both 0x3B, are 5 minutes apart, within 30, and the crash is dated 10:00.
                if (power[match].At < at) at = power[match].At;
                source = "WER 1001 + Kernel-Power 41";
                // WER parameters win, and the Kernel-Power ones are used only when the WER text
                // gave none.
                if (parameters.Count == 0) parameters = power[match].Params;
            }
            blueScreens.Add(Record(at, w.Code, parameters, w.Dump, source));
        }
        // Kernel-Power crashes left unpaired become blue screens of their own, with no dump path.
        for (int i = 0; i < power.Count; i++)
            if (!used.Contains(i))
                blueScreens.Add(Record(power[i].At, power[i].Code, power[i].Params, null, "Kernel-Power 41"));

        // Both lists are returned newest first.
        return (blueScreens.OrderByDescending(r => r.At).ToList(),
                shutdowns.OrderByDescending(s => s.At).ToList());
    }

    /// <summary>Olay bilgisine kod içinden adı ve yorumu ekler.</summary>
    public static BlueScreenRecord Record(DateTimeOffset at, uint? code,
                                          IReadOnlyList<string> parameters,
                                          string? dump, string source)
    {
        // A missing code still yields a record, with the catalog advice for the unknown area and
        // no component.
        if (code is not { } value)
            return new BlueScreenRecord(at, null, L.T("bilinmiyor"), null,
                                        L.T("Hata kodu olay kaydından okunamadı."),
                                        BugCheckCatalog.AdviceFor(BugCheckArea.Unknown),
                                        null, parameters, dump, source);
        var info = BugCheckCatalog.Describe(value);
        return new BlueScreenRecord(at, value, info.CodeText, info.Name, info.Meaning,
                                    info.Advice, info.Component, parameters, dump, source);
    }

    /// <summary>
    /// Olay metnindeki "0x0000003b (0x..., 0x...)" biçimini ayırır.
    /// </summary>
    public static (uint? Code, List<string> Parameters) ParseBugCheckText(string? text)
    {
        // Each call returns a new list, because BlueScreens keeps and may pass on the list it
        // gets.
        if (string.IsNullOrWhiteSpace(text)) return (null, new List<string>());
        var m = BugCheckText.Match(text);
        if (!m.Success) return (null, new List<string>());
        var code = ParseNumber(m.Groups["code"].Value);
        // ParseNumber gives null for hex above long.MaxValue, and this range check also turns
        // codes beyond uint into null; "0x100000000" yields no code.
        uint? value = code is { } c && c is >= 0 and <= uint.MaxValue ? (uint)c : null;
        // Parameters are split on commas, trimmed, emptied out and padded, so "0x3b" becomes
        // "0x000000000000003B".
        var parms = m.Groups["params"].Success
            ? m.Groups["params"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeHex).ToList()
            : new List<string>();
        return (value, parms);
    }

    /// <summary>
    /// Döküm dosyasının kısa özetini üretir. Asıl okuma
    /// <see cref="KernelDumpHeader"/> içinde.
    /// </summary>
    public static DumpFileRecord Dump(string path, DateTimeOffset writtenAt, long size,
                                      ReadOnlySpan<byte> header, DateTimeOffset now)
    {
        // An empty header skips parsing and leaves both the code and the name null.
        var info = header.Length > 0 ? KernelDumpHeader.Parse(header) : null;
        var name = info is null ? null : BugCheckCatalog.Describe(info.BugCheckCode).Name;
        var code = info is null ? null : BugCheckCatalog.Format(info.BugCheckCode);
        // The dump counts as recent only when strictly under DumpKeepDays old: 6 days 23 hours is
        // true, exactly 7 days is false, and a future write time is also true.
        return new DumpFileRecord(path, writtenAt, size, code, name,
                                  now - writtenAt < TimeSpan.FromDays(DumpKeepDays));
    }

    // ---- Uygulama Hatası/Donması ----------------------------------

    /// <summary>
    /// Olay günlüğündeki uygulama Hatası (1000) ve Donma (1002)
    /// kayıtlarından en çok çöken uygulamaları çıkarır.
    /// </summary>
    public static IReadOnlyList<AppCrashSummary> AppCrashes(IEnumerable<EventRecord> events,
                                                            DateTimeOffset since)
    {
        // Keys ignore case, so "App.exe" and "app.exe" share one list, and the summary shows the
        // spelling from the newest record.
        var byApp = new Dictionary<string, List<(DateTimeOffset At, bool Hang, string App,
                                                 string? Version, string? Module,
                                                 string? Exception, string? Path)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in events)
        {
            if (e.TimeCreated is not { } at || at < since) continue;
            bool hang;
            // Only Application Error 1000 counts as a crash and only Application Hang 1002 as a
            // hang; every other record is skipped.
            if (e.EventId == 1000 && e.Provider.Equals(AppErrorProvider, StringComparison.OrdinalIgnoreCase))
                hang = false;
            else if (e.EventId == 1002 && e.Provider.Equals(AppHangProvider, StringComparison.OrdinalIgnoreCase))
                hang = true;
            else continue;

            var app = (e.Get("AppName") ?? e.At(0))?.Trim();
            // Records without an application name are dropped, because the name is the grouping
            // key.
            if (string.IsNullOrEmpty(app)) continue;
            var version = e.Get("AppVersion") ?? e.At(1);
            string? module = null, exception = null;
            string? path;
            // Path lookup tries the named AppPath, then a drive-letter path at the usual position
            // (5 for hangs, 10 for errors), then the first value anywhere that looks like such a
            // path.
            if (hang)
                path = e.Get("AppPath") ?? PathLike(e.At(5)) ?? e.Values.FirstOrDefault(v => PathLike(v) is not null);
            else
            {
                module = e.Get("ModuleName") ?? e.At(3);
                // "C0000005" becomes "0xc0000005", so the same code written two ways falls into
                // one MostCommon group.
                exception = NormalizeException(e.Get("ExceptionCode") ?? e.At(6));
                path = e.Get("AppPath") ?? PathLike(e.At(10)) ?? e.Values.FirstOrDefault(v => PathLike(v) is not null);
            }

            if (!byApp.TryGetValue(app, out var list))
                byApp[app] = list = new();
            // Blank turns whitespace-only fields into null, so they never win the later
            // first-non-null picks.
            list.Add((at, hang, app, Blank(version), Blank(module), exception, Blank(path)));
        }

        return byApp.Values.Select(list =>
        {
            var latest = list.MaxBy(x => x.At);
            var crashes = list.Where(x => !x.Hang).ToList();
            // Path and version come from the newest record that has one. Module and exception are
            // the most common values among crashes only, so hangs add nothing to them.
            return new AppCrashSummary(latest.App, list.OrderByDescending(x => x.At)
                                                       .Select(x => x.Path).FirstOrDefault(p => p is not null),
                                       list.OrderByDescending(x => x.At)
                                            .Select(x => x.Version).FirstOrDefault(v => v is not null),
                                       crashes.Count, list.Count - crashes.Count, latest.At,
                                       MostCommon(crashes.Select(x => x.Module)),
                                       MostCommon(crashes.Select(x => x.Exception)));
        }).OrderByDescending(a => a.Total).ThenByDescending(a => a.LastAt).ToList();
    }

    // ---- Olay Görüntüleyici: Reliability Monitor ------------------

    /// <summary>
    /// Güvenilirlik kayıtlarının JSON çıktısını olay kayıtlarına çevirir:
    /// SourceName = sağlayıcı, EventIdentifier = olay kimliği,
    /// ProductName = uygulama adı, Time = oluşma zamanı.
    /// </summary>
    public static IReadOnlyList<EventRecord> FromReliabilityJson(string json)
    {
        using var doc = JsonOutput.Parse(json);
        // Unparseable JSON gives an empty list instead of an error.
        if (doc is null) return Array.Empty<EventRecord>();
        var result = new List<EventRecord>();
        foreach (var r in JsonOutput.Items(doc.RootElement))
        {
            var source = Text(JsonOutput.Property(r, "SourceName"));
            // An ID that is missing, not a JSON number or outside int becomes -1, and the record
            // is then skipped.
            int id = JsonOutput.Property(r, "EventIdentifier") is { ValueKind: JsonValueKind.Number } kid
                     && kid.TryGetInt32(out var kidValue)
                ? kidValue : -1;
            var app = Text(JsonOutput.Property(r, "ProductName"));
            var at = EventXmlParser.ParseTime(Text(JsonOutput.Property(r, "Time")));
            // A record is kept only with a source, a non-negative ID and a product name. The name
            // is stored both as AppName and as the first value, which fits the
            // named-then-positional lookup in AppCrashes.
            if (source is not null && id >= 0 && app is not null)
                result.Add(new EventRecord(source, id, at,
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["AppName"] = app },
                    new[] { app }));
        }
        return result;
    }

    // ---- Olay Görüntüleyici: önyükleme ----------------------------

    /// <summary>Son önyüklemeler, en yeniler önce.</summary>
    public static IReadOnlyList<BootRecord> Boots(IEnumerable<EventRecord> events, int max = 10) =>
        events.Where(e => e.EventId == 100 && e.Get("BootTime") is not null)
              .Select(e => new { E = e, Boot = ParseInt(e.Get("BootTime")) })
              .Where(x => x.Boot is > 0)
              .Select(x => new BootRecord(x.E.TimeCreated!.Value, x.Boot!.Value,
                                          ParseInt(x.E.Get("MainPathBootTime")),
                                          ParseInt(x.E.Get("BootPostBootTime")),
                                          IsTrue(x.E.Get("BootIsDegradation"))))
              .OrderByDescending(b => b.At).Take(max).ToList();

    /// <summary>Performans olay kimliğini açılış öğesi türüne çevirir.</summary>
    public static string SlowKind(int eventId) => eventId switch
    {
        101 => L.C("açılış öğesi", "Uygulama"),
        102 => L.C("açılış öğesi", "Sürücü"),
        103 => L.C("açılış öğesi", "Servis"),
        109 => L.C("açılış öğesi", "Aygıt"),
        _ => L.C("açılış öğesi", "Sistem bileşeni"),
    };

    /// <summary>101–110 arası kayıtları ad ve türe göre toplar.</summary>
    public static IReadOnlyList<SlowBootItem> SlowItems(IEnumerable<EventRecord> events, int max = 10)
    {
        var acc = new Dictionary<(string Kind, string Name),
                                 List<(DateTimeOffset At, string? Friendly, int Total, int Degradation)>>();
        foreach (var e in events)
        {
            // IDs 104–108 and 110 all fall to the default kind in SlowKind, so the same name under
            // those IDs lands in one group.
            if (e.EventId is < 101 or > 110 || !e.Provider.Equals(PerformanceProvider, StringComparison.OrdinalIgnoreCase))
                continue;
            if (e.TimeCreated is not { } at) continue;
            // Name is preferred and FriendlyName is the fallback; items with neither are skipped.
            var name = Blank(e.Get("Name")) ?? Blank(e.Get("FriendlyName"));
            if (name is null) continue;
            var key = (SlowKind(e.EventId), name);
            if (!acc.TryGetValue(key, out var list))
                acc[key] = list = new();
            // Missing times count as 0 ms, so they never raise the maximums.
            list.Add((at, Blank(e.Get("FriendlyName")),
                      ParseInt(e.Get("TotalTime")) ?? 0,
                      ParseInt(e.Get("DegradationTime")) ?? 0));
        }

        // Each group reports its newest friendly name, its count, its worst total and degradation
        // times and when it was last seen. The groups are ranked by count, then by worst
        // degradation, and cut to max.
        return acc.Select(kv => new SlowBootItem(
                kv.Key.Kind, kv.Key.Name,
                kv.Value.OrderByDescending(x => x.At).Select(x => x.Friendly).FirstOrDefault(f => f is not null),
                kv.Value.Count, kv.Value.Max(x => x.Total),
                kv.Value.Max(x => x.Degradation), kv.Value.Max(x => x.At)))
                  .OrderByDescending(s => s.Count).ThenByDescending(s => s.MaxDegradationMs)
                  .Take(max).ToList();
    }

    // ---- gösterim yardımcıları ------------------------------------

    /// <summary>Betiğin sayı biçimlerini okur: <c>0x</c> önekli onaltılık veya düz ondalık.</summary>
    public static long? ParseNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // Hex is parsed as ulong and rejected above long.MaxValue: "0x3B" gives 59,
        // "0xFFFFFFFFFFFFFFFF" gives null and "0x" alone gives null.
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) && h <= long.MaxValue
                ? (long)h : null;
        // Decimal text may be negative: "-5" gives -5 and "41" gives 41.
        return long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Values outside int become null rather than wrapping around.
    /// </summary>
    private static int? ParseInt(string? text) =>
        ParseNumber(text) is { } v and >= int.MinValue and <= int.MaxValue ? (int)v : null;

    /// <summary>
    /// Only "1" or "true" in any case count as true; "yes" and null are false.
    /// </summary>
    private static bool IsTrue(string? text) =>
        text is "1" || text?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;

    private static string NormalizeHex(string text)
    {
        var t = text.Trim();
        if (!t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return t;
        // Valid hex is padded to 16 uppercase digits, so "0xffff" becomes "0x000000000000FFFF".
        // Text without the prefix or with bad digits comes back only trimmed.
        return ulong.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? "0x" + v.ToString("X16", CultureInfo.InvariantCulture) : t;
    }

    /// <summary>İstisna kodunu küçük harfli, <c>0x</c> önekli biçime getirir.</summary>
    private static string? NormalizeException(string? text)
    {
        var t = Blank(text);
        if (t is null) return null;
        // "0XC0000005" is lowercased to "0xc0000005", and "c0000005" gains the prefix.
        return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t.ToLowerInvariant() : "0x" + t.ToLowerInvariant();
    }

    /// <summary>Metin sürücü harfiyle başlayan bir yolsa onu döndürür.</summary>
    private static string? PathLike(string? text) =>
        text is { Length: > 3 } t && t[1] == ':' && (t[2] == '\\' || t[2] == '/') ? t : null;

    private static string? Blank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Only JSON strings are read, so numbers, nulls and missing properties all give null.
    /// </summary>
    private static string? Text(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.String } x ? Blank(x.GetString()) : null;

    /// <summary>
    /// Nulls are ignored and grouping ignores case. A tie goes to the alphabetically first key, and
    /// the result is null when no value remains.
    /// </summary>
    private static string? MostCommon(IEnumerable<string?> values) =>
        values.Where(v => v is not null)
              .GroupBy(v => v!, StringComparer.OrdinalIgnoreCase)
              .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
              .Select(g => g.Key).FirstOrDefault();
}
