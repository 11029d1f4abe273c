/*
 * Turns a probe of local backup tools into a list of sources, an overall state and user-facing
 * findings. Sources builds one entry per configured tool, Evaluate picks the newest dated entry
 * and counts whole days since it, and ToFindings renders that assessment as an optional None or
 * Stale finding followed by one informational finding per source. The Parse helpers and
 * KeyfileValue turn raw snapshot names, Snapper XML and Déjà Dup gsettings text into the
 * timestamps the probe carries. They share no state and can be called in any order.
 */
using System.Globalization;
using Vallevan.Core;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Linux.Modules;

/// <summary>Tool with a last-snapshot date (Timeshift, Snapper).</summary>
public sealed record BackupSource(string Name, DateTimeOffset? LastBackup);

/// <summary>
/// Probing locally — what the tools can see without root (/proc/mounts) and the
/// user's configuration (Déjà Dup settings). If a tool cannot be asked (root
/// privileges, a path that does not exist), that detail is absent rather than
/// guessed.
/// </summary>
public sealed record LinuxBackupProbe
{
    public bool TimeshiftConfigured { get; init; }
    public DateTimeOffset? TimeshiftLastSnapshot { get; init; }
    public bool SnapperConfigured { get; init; }
    public DateTimeOffset? SnapperLastSnapshot { get; init; }
    /// <summary>
    /// Either this or DejaDupPeriodic alone is enough for Sources to list Déjà Dup.
    /// </summary>
    public DateTimeOffset? DejaDupLastBackup { get; init; }
    public bool DejaDupPeriodic { get; init; }
    /// <summary>
    /// Sources lists each of these names with no date.
    /// </summary>
    public IReadOnlyList<string> OtherTools { get; init; } = [];
}

/// <summary>
/// Newest and DaysSinceNewest stay null when no source has a date.
/// </summary>
public sealed record BackupAssessment(
    BackupState State,
    IReadOnlyList<BackupSource> Sources,
    BackupSource? Newest,
    int? DaysSinceNewest
);

/// <summary>Rules for finding the backup.</summary>
public static class LinuxBackupRules
{
    /// <summary>
    /// Compared with a strict greater-than, so 30 days is still Ok and 31 is Stale.
    /// </summary>
    public const int StaleAfterDays = 30;

    public static IReadOnlyList<BackupSource> Sources(LinuxBackupProbe p)
    {
        var list = new List<BackupSource>();
        if (p.TimeshiftConfigured)
        {
            list.Add(new BackupSource("Timeshift", p.TimeshiftLastSnapshot));
        }

        if (p.SnapperConfigured)
        {
            list.Add(new BackupSource("Snapper", p.SnapperLastSnapshot));
        }

        // A periodic schedule with no recorded run still counts, so Déjà Dup appears with a null
        // date.
        if (p.DejaDupLastBackup != null || p.DejaDupPeriodic)
        {
            list.Add(new BackupSource(L.N("Déjà Dup (Yedekler)"), p.DejaDupLastBackup));
        }

        // These entries never carry a date, so any of them keeps Evaluate from reporting Stale.
        list.AddRange(p.OtherTools.Select(t => new BackupSource(t, null)));
        return list;
    }

    public static BackupAssessment Evaluate(LinuxBackupProbe p, DateTimeOffset now)
    {
        var sources = Sources(p);
        // Only a probe with nothing configured yields None.
        if (sources.Count == 0)
        {
            return new BackupAssessment(BackupState.None, sources, null, null);
        }

        // Undated sources are filtered out first, so newest is null when none has a date.
        var newest = sources.Where(s => s.LastBackup != null).MaxBy(s => s.LastBackup);
        // Partial days are floored: 30.9 days gives 30 (Ok), 31.2 gives 31 (Stale).
        int? days = newest?.LastBackup is { } t ? (int)Math.Floor((now - t).TotalDays) : null;

        // Stale needs every source dated and days above the limit; a null days fails the
        // comparison and gives Ok.
        bool allDated = sources.All(s => s.LastBackup != null);
        return new BackupAssessment(
            allDated && days > StaleAfterDays ? BackupState.Stale : BackupState.Ok,
            sources,
            newest,
            days
        );
    }

    public static IReadOnlyList<Finding> ToFindings(BackupAssessment a, string moduleId)
    {
        var findings = new List<Finding>();

        // The Ok state adds no summary finding, only the per-source entries below.
        switch (a.State)
        {
            case BackupState.None:
                findings.Add(
                    new Finding
                    {
                        Id = "backup-none",
                        ModuleId = moduleId,
                        Group = L.T("Yedek"),
                        Title = L.T("Yedek bulunamadı"),
                        Detail = L.T("Timeshift, Snapper ya da Déjà Dup (Yedekler) gibi bir yedekleme yapılandırılmamış görünüyor. Bir disk arızasında ya da istenmeyen bir değişiklikten sonra dosyalarınızı geri getirmenin en sağlam yolu bir yedektir."),
                        ManualSteps = L.T("\"Yedekler\" (Déjà Dup) uygulamasını açıp dosyalarınız için düzenli yedeklemeyi açın; sistem için Timeshift'i kurup bir yedek diski seçebilirsiniz."),
                        Severity = Severity.Medium,
                        CanFix = false,
                        SelectedByDefault = false,
                    }
                );
                break;
            // Stale implies days was set, which implies Newest and its LastBackup are non-null, so
            // the null-forgiving accesses hold.
            case BackupState.Stale:
                findings.Add(
                    new Finding
                    {
                        Id = "backup-stale",
                        ModuleId = moduleId,
                        Group = L.T("Yedek"),
                        Title = L.T($"Son yedek {a.DaysSinceNewest} gün önce"),
                        Detail = L.T($"En yeni yedek: {L.T(a.Newest!.Name)} · {a.Newest.LastBackup!.Value.ToLocalTime():dd.MM.yyyy}. {StaleAfterDays} günden eski bir yedek son değişikliklerinizi kapsamaz."),
                        ManualSteps = L.T("Yedekleme uygulamanızı açıp şimdi bir yedek alın; düzenli (otomatik) yedeklemeyi açmanız iyi olur."),
                        Severity = Severity.Medium,
                        CanFix = false,
                        SelectedByDefault = false,
                        Timestamp = a.Newest.LastBackup,
                    }
                );
                break;
        }

        // Each source gets an Info entry whose id carries the source name, shown whatever the
        // overall state.
        foreach (var s in a.Sources)
        {
            findings.Add(
                new Finding
                {
                    Id = $"backup-source:{s.Name}",
                    ModuleId = moduleId,
                    Group = L.T("Bulunan yedekleme"),
                    Title = L.T(s.Name),
                    Detail = s.LastBackup is { } t
                        ? L.T($"Son yedek / anlık görüntü: {t.ToLocalTime():dd.MM.yyyy HH:mm}")
                        : L.T("Yapılandırılmış; son yedeğin tarihi okunamadı (root ister ya da henüz ilk yedek alınmadı)."),
                    Severity = Severity.Info,
                    CanFix = false,
                    SelectedByDefault = false,
                    Timestamp = s.LastBackup,
                }
            );
        }

        return findings;
    }

    /// <summary>Timeshift anlık görüntü adı: 2026-07-02_14-00-00 (yerel saat).</summary>
    public static DateTimeOffset? ParseTimeshiftSnapshotName(string name)
    {
        // The name has no offset, so it is read as local time and given the machine's current
        // local offset.
        return DateTime.TryParseExact(
                name,
                "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var d
            )
            ? new DateTimeOffset(d)
            : null;
    }

    /// <summary>
    /// Snapper info.xml içindeki &lt;date&gt;2026-07-02 14:00:00&lt;/date&gt; (UTC).
    /// </summary>
    public static DateTimeOffset? ParseSnapperInfoDate(string xml)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return null;
        }

        const string open = "<date>",
            close = "</date>";
        // Only the first open and first close tag are used; a close tag before the open tag makes
        // the input unreadable.
        int a = xml.IndexOf(open, StringComparison.Ordinal);
        int b = xml.IndexOf(close, StringComparison.Ordinal);
        if (a < 0 || b <= a)
        {
            return null;
        }

        // The text between the tags is read as UTC, so the result always has a zero offset.
        return DateTime.TryParseExact(
                xml[(a + open.Length)..b].Trim(),
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d
            )
            ? new DateTimeOffset(d, TimeSpan.Zero)
            : null;
    }

    /// <summary>Date written by Déjà Dup in gsettings ('yyyy-MM-dd HH:mm:ss', quoted).</summary>
    public static DateTimeOffset? ParseDejaDupDate(string? value)
    {
        // Whitespace is trimmed before and after removing quotes, so " '2024-01-01 10:00:00' "
        // reduces to the bare timestamp.
        string s = (value ?? "").Trim().Trim('\'', '"').Trim();
        if (s.Length == 0)
        {
            return null;
        }
        // A value without its own offset is taken as UTC; one that carries an offset keeps it.
        return DateTimeOffset.TryParse(
                s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var dt
            )
            ? dt
            : null;
    }

    /// <summary>
    /// Value of a key under the [org/gnome/deja-dup] section from a .conf dump.
    /// </summary>
    public static string? KeyfileValue(string keyfile, string key)
    {
        bool inSection = false;
        // Splitting on newline alone is enough, because the Trim below also strips a trailing
        // carriage return.
        foreach (string raw in (keyfile ?? "").Split('\n'))
        {
            string line = raw.Trim();
            // Any section header resets the flag, so only keys under the Déjà Dup header are
            // matched.
            if (line.StartsWith('['))
            {
                inSection = line == "[org/gnome/deja-dup]";
            }
            else if (inSection && line.StartsWith(key + "=", StringComparison.Ordinal))
            {
                // The first match wins and its value comes back raw, quotes included, for
                // ParseDejaDupDate to strip.
                return line[(key.Length + 1) ..];
            }
        }

        return null;
    }
}
