/*
 * Turns crash-history report values into localized group names, titles, detail texts and module
 * findings. ToFindings is the entry point: it walks the report's blue screens, unexpected
 * shutdowns, dumps, app crashes, boot times, slow-boot items and notes in that order, building
 * each Finding through one local helper. The other public members format single values for it:
 * durations, dates, the boot trend and blue-screen and app details. Trend and TrendText work as a
 * pair: Trend computes medians and a direction, and TrendText words them.
 */
using Vallevan.Core.Modules;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.Diagnostics;

/// <summary>
/// Presentation logic for the crash-history MODULE. No I/O, no Windows calls: pure conversion
/// from the CrashHistoryReader values into the Turkish titles + findings the module scans
/// return, so the wording stays unit-testable on any platform.
/// </summary>
public static class CrashHistoryText
{
  /// <summary>
  /// Below four boots there is no trend, only the last time and the overall median. Four gives two
  /// boots per half.
  /// </summary>
  public const int TrendMinBoots = 4;
  /// <summary>
  /// The absolute gap in milliseconds the half medians must differ by before a change counts. Trend
  /// also requires a 20% relative change.
  /// </summary>
  public const int TrendMinDeltaMs = 5000;

  /// <summary>
  /// Each group name goes through L.T on every read, so the text follows the current language.
  /// </summary>
  public static string GroupBlueScreens => L.T("Mavi ekranlar");
  public static string GroupShutdowns => L.T("Beklenmedik kapanmalar");
  public static string GroupDumps => L.T("Çökme dökümleri");
  public static string GroupApps => L.T("Uygulama çökmeleri");
  public static string GroupBoot => L.T("Açılış süresi");
  public static string GroupSlow => L.T("Açılışı yavaşlatanlar");
  public static string GroupNotes => L.T("Notlar");

  public static string PrivacyNote =>
    L.T("Olay günlükleri ve döküm klasörü yalnızca bu bilgisayarda okunur; hiçbir şey değiştirilmez, hiçbir yere gönderilmez.");

  /// <summary>
  /// Times under a minute show as seconds with at most one decimal, so 4500 gives 4.5 and 4000
  /// gives 4. From 60000 ms up, TimeFormatter handles it.
  /// </summary>
  public static string Seconds(int ms) => ms >= 60000
    ? TimeFormatter.Duration(TimeSpan.FromMilliseconds(ms))
    : L.T($"{ms / 1000d:0.#} sn");

  /// <summary>
  /// The value is converted to local time first. English puts the month first and other languages
  /// put the day first, both in L.Culture.
  /// </summary>
  public static string Date(DateTimeOffset at) =>
    at.ToLocalTime().ToString(L.IsEnglish ? "MMMM d, yyyy HH:mm" : "d MMMM yyyy HH:mm", L.Culture);

  /// <summary>
  /// Compares the median of the newer half of the boots against the older half, but only once
  /// there are at least <see cref="TrendMinBoots"/> boots to judge; with fewer, only the last
  /// boot time and the overall median are given.
  /// </summary>
  public static BootTrend? Trend(IReadOnlyList<BootRecord> boots)
  {
    if (boots is null || boots.Count == 0)
    {
      return null;
    }

    // Sorting by time descending puts the newest boot at index 0, so last is the most recent boot.
    List<BootRecord> ordered = boots.OrderByDescending(b => b.At).ToList();
    int last = ordered[0].BootMs;
    int overall = Median(ordered.Select(b => b.BootMs));
    if (ordered.Count < TrendMinBoots)
    {
      return new BootTrend(ordered.Count, last, overall, null, null, BootTrendDirection.Unknown);
    }

    // With an odd count, the middle boot falls in neither half. With 5 boots, half is 2, so newer
    // uses the 2 newest and older the 2 oldest.
    int half = ordered.Count / 2;
    int newer = Median(ordered.Take(half).Select(b => b.BootMs));
    int older = Median(ordered.Skip(ordered.Count - half).Select(b => b.BootMs));
    BootTrendDirection direction = BootTrendDirection.Stable;
    // Both limits must hold. Older 20000 and newer 26000 counts as Slower: the gap is 6000 and
    // 26000 is at least 24000. Older 40000 and newer 46000 stays Stable, because 46000 is below
    // 48000.
    if (newer - older >= TrendMinDeltaMs && newer >= older * 1.2)
    {
      direction = BootTrendDirection.Slower;
    }
    else if (older - newer >= TrendMinDeltaMs && newer <= older * 0.8)
    {
      direction = BootTrendDirection.Faster;
    }

    return new BootTrend(ordered.Count, last, overall, older, newer, direction);
  }

  public static string TrendText(BootTrend t)
  {
    string summary = t.Count == 1
      ? L.T($"Son açılış {Seconds(t.LastMs)}.")
      : L.T($"Son {t.Count} açılışın ortancası {Seconds(t.MedianMs)}, en son açılış {Seconds(t.LastMs)}.");
    // Slower and Faster add text only when both half medians are present. Otherwise, and for
    // Unknown, only the summary is returned.
    switch (t.Direction)
    {
      case BootTrendDirection.Slower
        when t is { NewerMedianMs: { } newer, OlderMedianMs: { } older }:
        return $"{summary} {L.T($"Son açılışlar öncekilerden {Seconds(newer - older)} daha yavaş: yeni kurulan bir program, sürücü ya da servis olabilir (aşağıdaki liste ve Başlangıç Yöneticisi).")}";
      case BootTrendDirection.Faster
        when t is { NewerMedianMs: { } newer, OlderMedianMs: { } older }:
        return $"{summary} {L.T($"Son açılışlar öncekilerden {Seconds(older - newer)} daha hızlı.")}";
      case BootTrendDirection.Stable:
        return $"{summary} {L.T("Açılış süresi son açılışlarda belirgin biçimde değişmedi.")}";
      default:
        return summary;
    }
  }

  /// <summary>
  /// Null means the records could not be read, which is told apart from an empty list. With several
  /// entries, the latest date comes from Max rather than list order.
  /// </summary>
  public static string BlueScreenSummary(CrashHistoryReport r) => r.BlueScreens switch
  {
    null => L.T("Mavi ekran kayıtları okunamadı."),
    { Count: 0 } => L.T($"Son {r.WindowDays} günde mavi ekran yok."),
    { Count: 1 } list => L.T($"Son {r.WindowDays} günde 1 mavi ekran ({Date(list[0].At)})."),
    var list => L.T($"Son {r.WindowDays} günde {list.Count} mavi ekran; en sonuncusu {Date(list.Max(b => b.At))}."),
  };

  public static string BlueScreenTitle(BlueScreenRecord b) =>
    b.CodeName is { } name ? $"{name} ({b.CodeText})" : L.T($"Hata kodu {b.CodeText}");

  public static string BlueScreenDetail(BlueScreenRecord b)
  {
    // Detail order is fixed: meaning, likely component, advice, parameters, dump path, source. The
    // parts are joined with spaces.
    var parts = new List<string> { b.Meaning };
    if (b.Component is { } c)
    {
      parts.Add(L.T($"Olası kaynak: {c}."));
    }

    parts.Add(L.T($"Ne yapılabilir: {b.Advice}"));
    if (b.Parameters.Count > 0)
    {
      parts.Add(L.T($"Parametreler: {string.Join(", ", b.Parameters)}."));
    }

    if (!string.IsNullOrEmpty(b.DumpPath))
    {
      parts.Add(L.T($"Döküm: {b.DumpPath}."));
    }

    parts.Add(L.T($"Kaynak: {b.Source}."));
    return string.Join(" ", parts);
  }

  public static string AppDetail(AppCrashSummary a)
  {
    var parts = new List<string>();
    if (a.Crashes > 0)
    {
      parts.Add(L.T($"{a.Crashes} çökme"));
    }

    if (a.Hangs > 0)
    {
      parts.Add(L.T($"{a.Hangs} yanıt vermeme"));
    }

    // Crash and hang counts are joined by a comma. Optional version, top module and exception
    // follow, separated by " · ".
    string d = string.Join(", ", parts) + " · " + L.T($"son: {Date(a.LastAt)}");
    if (a.Version is { Length: > 0 } v)
    {
      d += " · " + L.T($"sürüm {v}");
    }

    if (a.TopModule is { Length: > 0 } m)
    {
      d += " · " + L.T($"en sık çökme noktası {m}");
    }

    if (a.TopException is { Length: > 0 } ex)
    {
      d += $" ({ex})";
    }

    return d;
  }

  /// <summary>The crash history as module findings.</summary>
  public static IReadOnlyList<Finding> ToFindings(CrashHistoryReport r, string moduleId)
  {
    var findings = new List<Finding>();

    // When there are no blue screens, one summary finding stands in. That also covers a null list,
    // which BlueScreenSummary words as unreadable.
    if (r.BlueScreens is { Count: > 0 })
    {
      for (int i = 0; i < r.BlueScreens.Count; i++)
      {
        var b = r.BlueScreens[i];
        findings.Add(Item(GroupBlueScreens, $"bsod:{i}", $"{Date(b.At)} — {BlueScreenTitle(b)}",
          BlueScreenDetail(b), b.DumpPath, timestamp: b.At));
      }
    }
    else
    {
      findings.Add(Item(GroupBlueScreens, "bsod:none", BlueScreenSummary(r)));
    }

    if (r.UnexpectedShutdowns is { Count: > 0 } shutdowns)
    {
      // Only the eight newest dates are listed, though the title gives the full count. A shutdown
      // during sleep is labelled that way even if the power button was also pressed.
      string when = string.Join(", ", shutdowns.OrderByDescending(s => s.At).Take(8).Select(s =>
        Date(s.At) + (s.DuringSleep ? " " + L.T("(uyku sırasında)") : s.PowerButtonPressed ? " " + L.T("(güç düğmesi)") : "")));
      findings.Add(Item(GroupShutdowns, "shutdowns", L.T($"{shutdowns.Count} beklenmedik kapanma (hata kodu yok)"),
        L.T($"Bilgisayar düzgün kapatılmadan yeniden başladı ama mavi ekran kodu kaydedilmedi: güç kesintisi, pilin bitmesi, donunca basılı tutulan güç düğmesi ya da kod yazılamadan kapanan bir donanım. Tarihler: {when}."), null));
    }

    if (r.Dumps is { Count: > 0 } dumps)
    {
      foreach (var d in dumps)
      {
        // Backslashes become forward slashes so GetFileName finds the file name on any platform.
        // The detail prefers the code name over the raw code text.
        findings.Add(Item(GroupDumps, $"dump:{d.Path}",
          Path.GetFileName(d.Path.Replace('\\', '/')),
          Date(d.WrittenAt) + " · " + SizeFormatter.Format(d.SizeBytes) +
            (d.CodeName is { } cn ? $" · {cn}" : d.CodeText is { } ct ? $" · {L.T($"kod {ct}")}" : "") +
            (d.Recent ? $" · {L.T($"son {r.DumpKeepDays} günde: Gereksiz Dosyalar bunu silmez")}" : ""),
          d.Path, d.SizeBytes, d.WrittenAt));
      }
    }
    else if (r.Dumps is not null)
    {
      findings.Add(Item(GroupDumps, "dump:none", L.T("Döküm dosyası yok")));
    }

    if (r.AppCrashes is { Count: > 0 } apps)
    {
      foreach (var app in apps)
      {
        // The finding id uses the lowercased app name.
        findings.Add(Item(GroupApps, $"app:{app.App.ToLowerInvariant()}", app.App,
          AppDetail(app), app.Path, timestamp: app.LastAt));
      }
    }
    else
    {
      findings.Add(Item(GroupApps, "apps:none", r.AppCrashes is null ? L.T("Uygulama çökmeleri okunamadı.") : L.T($"Son {r.WindowDays} günde uygulama çökmesi yok.")));
    }

    // When Trend returns null, the boot placeholder tells an unreadable list (null) apart from an
    // empty one.
    BootTrend? trend = Trend(r.Boots);
    if (trend is not null)
    {
      findings.Add(Item(GroupBoot, "boot:trend", L.T($"Son açılış {Seconds(trend.LastMs)}"),
        TrendText(trend), timestamp: r.Boots[0].At));
    }
    else
    {
      findings.Add(Item(GroupBoot, "boot:none", r.Boots is null ? L.T("Açılış süreleri okunamadı.") : L.T("Açılış süresi kaydı yok.")));
    }

    // A null slow-boot list is treated as empty, so that group simply gets no findings.
    foreach (var s in r.SlowBootItems ?? [])
    {
      findings.Add(Item(GroupSlow, $"slow:{s.Kind}:{s.Name}", $"{s.Kind}: {s.DisplayName}",
        L.T($"{s.Count} açılışta bildirildi · en çok {Seconds(s.MaxDegradationMs)} gecikme (kendi süresi {Seconds(s.MaxTotalMs)}) · son: {Date(s.LastAt)}"),
        timestamp: s.LastAt));
    }

    for (int i = 0; i < r.Notes.Count; i++)
    {
      findings.Add(Item(GroupNotes, $"note:{i}", r.Notes[i]));
    }

    return findings;

    // Every finding is informational: it cannot be fixed and is not selected by default. Size
    // defaults to 0 when not given.
    Finding Item(
      string group,
      string id,
      string title,
      string? detail = null,
      string? path = null,
      long size = 0,
      DateTimeOffset? timestamp = null) =>
      new Finding
      {
        Id = id,
        ModuleId = moduleId,
        Group = group,
        Title = title,
        Detail = detail,
        Path = path,
        SizeBytes = size,
        Timestamp = timestamp,
        CanFix = false,
        SelectedByDefault = false,
      };
  }

  /// <summary>
  /// Empty input returns 0. An even count averages the two middle values with integer division, so
  /// 3000 and 4001 give 3500.
  /// </summary>
  private static int Median(IEnumerable<int> values)
  {
    var sorted = values.OrderBy(v => v).ToList();
    if (sorted.Count == 0)
    {
      return 0;
    }

    int mid = sorted.Count / 2;
    return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
  }
}
