/*
 * Builds one self-contained HTML page for a care report by appending, in a fixed order, to a
 * single StringBuilder: a head with inline styles, title and summary paragraphs, the optional
 * disk, trend and hardware sections, a per-module summary table, and then each module's findings
 * grouped by Group. Text taken from the report, system, hardware and trend data passes through E
 * before it is appended, so markup characters in paths, names or error messages show up as plain
 * text. Each optional input adds its section only when it is non-null, and for disks and trends
 * only when it also has content. Module display names are looked up in platform.Modules by
 * ModuleId, and the raw id is used when no module matches.
 */
using System.Text;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;

namespace Vallevan.Core.Engine;

/// <summary>
/// Renders a CareReport as a self-contained HTML document (no external assets) for sharing.
/// </summary>
public static class HtmlReport
{
    /// <summary>
    /// Only report and platform are required; fixes, hardware and trends each add content only when
    /// they are passed.
    /// </summary>
    public static string Render(
        CareReport report,
        IPlatform platform,
        SystemInfo? system,
        IReadOnlyList<FixResult>? fixes = null,
        HardwareInventory? hardware = null,
        TrendHistory? trends = null)
    {
        var sb = new StringBuilder();
        // The lang attribute has only two outcomes, following L.IsEnglish.
        var lang = L.IsEnglish ? "en" : "tr";
        var title = L.T("Vallevan bakım raporu");
        sb.Append("<!doctype html><html lang=\"").Append(lang).Append("\"><head><meta charset=\"utf-8\"><title>")
          .Append(E(title)).Append("</title><style>")
          .Append("body{font-family:system-ui,sans-serif;max-width:1000px;margin:24px auto;padding:0 16px;color:#1c2b26;background:#f6f8f7}")
          .Append("h1{font-size:1.6rem}h2{font-size:1.15rem;margin-top:28px;border-bottom:2px solid #1FA37A;padding-bottom:4px}")
          .Append("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid #d9e2de;vertical-align:top}")
          .Append("th{background:#e6f2ed}.num{text-align:right;white-space:nowrap}.sev-2{color:#b26a00}.sev-3{color:#b3261e;font-weight:600}.muted{color:#5c6b66;font-size:.9em}")
          .Append(".badge{display:inline-block;padding:1px 8px;border-radius:10px;background:#1FA37A;color:#fff;font-size:.8em}</style></head><body>");
        sb.Append("<h1>").Append(E(title)).Append("</h1>");
        // The date and time come from the report's StartedAt rather than the current clock, for
        // example 05.03.2024 14:07, and the whole line is localized before it is escaped.
        sb.Append("<p class=\"muted\">").Append(E(L.T($"{report.StartedAt:dd.MM.yyyy HH:mm} · {platform.Name}")));
        // This appends to the same paragraph, which is closed on the next line, so system details
        // extend the date line instead of starting a new one.
        if (system != null) sb.Append(E(L.T($" · {system.Hostname} · {system.OsName} · {system.CpuModel} · {SizeFormatter.Format(system.TotalMemoryBytes)} bellek")));
        sb.Append("</p>");
        sb.Append("<p>").Append(E(L.T($"{report.Results.Count} modül tarandı · {report.TotalFindings} bulgu · {SizeFormatter.Format(report.TotalBytes)} geri kazanılabilir · {TimeFormatter.Duration(report.Duration)}")));
        if (fixes is { Count: > 0 })
        {
            // The totals are summed across every fix result; for example, two fixes that freed 1
            // GB and 500 MB, with 3 and 4 successes, report about 1.5 GB and 7 successful.
            sb.Append(E(L.T($" · temizlik: {SizeFormatter.Format(fixes.Sum(f => f.BytesFreed))} kazanıldı, {fixes.Sum(f => f.Succeeded)} başarılı, {fixes.Sum(f => f.Failed)} başarısız")));
        }
        sb.Append("</p>");

        // Disk capacity
        if (system != null && system.Volumes.Count > 0)
        {
            sb.Append("<h2>").Append(E(L.T("Diskler"))).Append("</h2><table><tr><th>").Append(E(L.T("Bölüm"))).Append("</th><th>")
              .Append(E(L.T("Bağlama"))).Append("</th><th class=\"num\">").Append(E(L.T("Kullanılan"))).Append("</th><th class=\"num\">")
              .Append(E(L.T("Toplam"))).Append("</th><th class=\"num\">").Append(E(L.T("Doluluk"))).Append("</th></tr>");
            foreach (var v in system.Volumes)
            {
                sb.Append("<tr><td>").Append(E(v.Name)).Append("</td><td>").Append(E(v.MountPoint))
                  .Append("</td><td class=\"num\">").Append(E(SizeFormatter.Format(v.UsedBytes)))
                  .Append("</td><td class=\"num\">").Append(E(SizeFormatter.Format(v.TotalBytes)))
                  .Append("</td><td class=\"num\">").Append(E(SizeFormatter.Percent(v.UsedFraction))).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        // Health trends where the tool has enough repeated samples.
        if (trends != null)
        {
            // The trend lines are computed against the local date the scan started, so
            // re-rendering an old report gives the same lines.
            var today = DateOnly.FromDateTime(report.StartedAt.LocalDateTime);
            var lines = TrendReport.Lines(trends, today);
            // When there are no trend lines, the heading is skipped as well.
            if (lines.Count > 0)
            {
                sb.Append("<h2>").Append(E(L.T("Sağlık eğilimleri"))).Append("</h2>")
                  .Append("<p class=\"muted\">").Append(E(L.T("Günde bir ölçüm, bu bilgisayarda saklanır. Tahminler bir söz değildir; ölçüm sayısı ve güveniyle birlikte verilir."))).Append("</p>")
                  .Append("<table>");
                foreach (var line in lines)
                {
                    sb.Append("<tr><td>").Append(E(line.Title)).Append("</td><td>")
                      .Append(E(line.Text)).Append("</td></tr>");
                }
                sb.Append("</table>");
            }
        }

        if (hardware != null)
        {
            // The heading and privacy note appear whenever hardware is given, even if Sections
            // yields nothing.
            sb.Append("<h2>").Append(E(L.T("Sistem bilgisi"))).Append("</h2>")
              .Append("<p class=\"muted\">").Append(E(HardwareReport.PrivacyNote)).Append("</p>");
            foreach (var section in HardwareReport.Sections(hardware, trends: trends))
            {
                sb.Append("<h3>").Append(E(section.Title)).Append("</h3>");
                // A section without items still prints its title and notes, but no empty table.
                if (section.Items.Count > 0)
                {
                    sb.Append("<table>");
                    foreach (var item in section.Items)
                    {
                        // An item title spans both columns so it reads as a subheading above its
                        // label/value rows.
                        if (item.HasTitle) sb.Append("<tr><th colspan=\"2\">").Append(E(item.Title)).Append("</th></tr>");
                        foreach (var row in item.Rows)
                        {
                            sb.Append("<tr><td class=\"muted\">").Append(E(row.Label)).Append("</td><td>")
                              .Append(E(row.Value)).Append("</td></tr>");
                        }
                    }
                    sb.Append("</table>");
                }
                foreach (var note in section.Notes)
                {
                    sb.Append("<p class=\"muted\">").Append(E(note)).Append("</p>");
                }
            }
        }

        // Summary table
        sb.Append("<h2>").Append(E(L.T("Özet"))).Append("</h2><table><tr><th>").Append(E(L.T("Modül"))).Append("</th><th class=\"num\">").Append(E(L.T("Bulgu")))
          .Append("</th><th class=\"num\">").Append(E(L.T("Boyut"))).Append("</th><th>").Append(E(L.T("Durum"))).Append("</th></tr>");
        foreach (var r in report.Results)
        {
            // If no module matches, the summary row shows the raw ModuleId instead.
            var mod = platform.Modules.FirstOrDefault(x => x.Id == r.ModuleId);
            sb.Append("<tr><td>").Append(E(mod?.Name ?? r.ModuleId)).Append("</td><td class=\"num\">").Append(r.Findings.Count)
              .Append("</td><td class=\"num\">").Append(E(SizeFormatter.Format(r.TotalBytes))).Append("</td><td>")
              .Append(r.Failed ? "<span class=\"sev-3\">" + E(L.T($"hata: {r.Error}")) + "</span>" : E(TimeFormatter.Duration(r.Duration)))
              .Append("</td></tr>");
        }
        sb.Append("</table>");

        foreach (var r in report.Results)
        {
            var mod = platform.Modules.FirstOrDefault(x => x.Id == r.ModuleId);
            sb.Append("<h2>").Append(E(mod?.Name ?? r.ModuleId)).Append(" <span class=\"badge\">").Append(E(SizeFormatter.Format(r.TotalBytes))).Append("</span></h2>");
            foreach (var w in r.Warnings) sb.Append("<p class=\"muted\">! ").Append(E(w)).Append("</p>");
            if (r.Findings.Count == 0)
            {
                sb.Append("<p class=\"muted\">").Append(E(L.T("Bulgu yok."))).Append("</p>");
                // The warnings were already written above, so a module with no findings still
                // shows them before this note.
                continue;
            }
            // Groups appear in the order in which their first finding occurs in r.Findings.
            foreach (var group in r.Findings.GroupBy(f => f.Group))
            {
                sb.Append("<h3>").Append(E(group.Key)).Append(" <span class=\"muted\">").Append(E(SizeFormatter.Format(group.Sum(f => f.SizeBytes)))).Append("</span></h3>");
                sb.Append("<table><tr><th>").Append(E(L.T("Bulgu"))).Append("</th><th>").Append(E(L.T("Ayrıntı"))).Append("</th><th class=\"num\">")
                  .Append(E(L.T("Boyut"))).Append("</th><th>").Append(E(L.T("Önem"))).Append("</th></tr>");
                // Each group is capped at 200 rows; the note at the end of the group reports the
                // rest, so 350 findings give 200 rows plus "… ve 150 bulgu daha".
                foreach (var f in group.Take(200)) // keep the file a sane size
                {
                    // Only High and Medium get a colour class; Low and every other value leave the
                    // class attribute empty.
                    var sev = f.Severity == Severity.High ? "sev-3" : f.Severity == Severity.Medium ? "sev-2" : "";
                    sb.Append("<tr><td>").Append(E(f.Title)).Append(f.Path == null ? "" : "<br><span class=\"muted\">" + E(f.Path) + "</span>")
                      .Append("</td><td>").Append(E(f.Detail ?? "")).Append("</td><td class=\"num\">")
                      .Append(f.SizeBytes > 0 ? E(SizeFormatter.Format(f.SizeBytes)) : "").Append("</td><td class=\"").Append(sev).Append("\">")
                      .Append(SeverityText(f.Severity)).Append("</td></tr>");
                }
                if (group.Count() > 200) sb.Append("<tr><td colspan=\"4\" class=\"muted\">").Append(E(L.T($"… ve {group.Count() - 200} bulgu daha"))).Append("</td></tr>");
                sb.Append("</table>");
            }
        }
        sb.Append("<p class=\"muted\">").Append(E(L.T("Vallevan · rapor yalnızca bilgi içindir; hiçbir şey bu raporla silinmez."))).Append("</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Any severity other than High, Medium or Low is shown as "Bilgi".
    /// </summary>
    private static string SeverityText(Severity s) => s switch
    {
        Severity.High => L.T("Yüksek"),
        Severity.Medium => L.T("Orta"),
        Severity.Low => L.T("Düşük"),
        _ => L.T("Bilgi")
    };

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped twice; "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b". Quotes are escaped as
    /// well, so the result can be used in attribute values as well as in element text.
    /// </summary>
    private static string E(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
