using Vallevan.Core.Localization;

namespace Vallevan.Linux.Modules;

/// <summary>
/// The pure half of <see cref="AntiTrackingModule"/>: which telemetry knobs are on, what
/// turning one off writes and runs, and how the saved earlier state is put back. No I/O.
/// </summary>
public static class LinuxTrackingRules
{
    public const string ApportFile = "/etc/default/apport";
    public const string WhoopsieFile = "/etc/default/whoopsie";
    public const string PopconFile = "/etc/popularity-contest.conf";
    public const string MotdNewsFile = "/etc/default/motd-news";

    /// <summary>One row per knob that exists on this system.</summary>
    public static IEnumerable<LinuxTrackingCheck> Evaluate(LinuxTrackingProbe p, LinuxTrackingRestoreStore store, DateTimeOffset now)
    {
        // The store is consulted only for knobs that are currently off, so a knob turned back on
        // outside Vallevan shows as On even while an entry is still saved.
        LinuxTrackingCheck Row(string id, string title, bool on, string detail, bool root, bool selected,
            string? path = null, IReadOnlyList<string>? items = null)
        {
            // A knob that is off and has a saved earlier state was turned off by Vallevan.
            var saved = on ? null : store.Get(id);
            var state = on ? LinuxTrackingState.On : saved is null ? LinuxTrackingState.Off : LinuxTrackingState.OffByVallevan;
            return new LinuxTrackingCheck(id, title, state, detail, root, selected)
            {
                Path = path, Items = items ?? Array.Empty<string>(), Restore = saved,
            };
        }

        // Each row is yielded only when its probe found the knob; a null file text or false
        // availability flag means no row.
        if (p.ApportDefaults is not null)
            yield return Row("apport", L.T("Çökme raporlama (apport)"), ApportOn(p),
                L.T("Bir program çöktüğünde rapor hazırlanır ve izin verirseniz Canonical'a gönderilir."), true, false, ApportFile);
        if (p.WhoopsieInstalled)
            yield return Row("whoopsie", L.T("Hata izleyici (whoopsie)"), WhoopsieOn(p),
                L.T("Çökme raporlarını Ubuntu'nun hata izleyicisine gönderen servis."), true, true, WhoopsieFile,
                p.WhoopsieUnits.Where(u => u.Enabled || u.Active).Select(u => u.Unit).ToList());
        if (p.PopconConf is not null)
            yield return Row("popcon", L.T("Paket anketi (popularity-contest)"), PopconOn(p),
                L.T("Kurulu paketlerinizin listesi düzenli olarak Debian/Ubuntu'ya gönderilir."), true, true, PopconFile);
        if (p.MotdNews is not null)
            yield return Row("motd-news", L.T("Terminal girişindeki haberler (motd-news)"), MotdOn(p),
                L.T("Terminale girişte gösterilen haberler ve tanıtımlar düzenli olarak bir sunucudan indirilir."), true, true, MotdNewsFile);
        // AptNews is null when the apt_news value could not be read, which hides the row rather
        // than guessing its state.
        if (p.ProAvailable && p.AptNews is not null)
            yield return Row("apt-news", L.T("apt çıktısındaki haberler (Ubuntu Pro)"), p.AptNews == true,
                L.T("apt komutları Ubuntu Pro haberlerini ve tanıtımlarını gösterir."), true, true);
        if (p.UbuntuReportAvailable && p.UbuntuReportFile is not null)
            yield return Row("ubuntu-report", L.T("Sistem raporu paylaşımı (ubuntu-report)"), UbuntuReportOn(p),
                L.T("Donanım ve kurulum bilgileriniz Canonical'a gönderilebilir; \"paylaşma\" tercihi kaydedilmemiş."), false, true,
                p.UbuntuReportFile);
        if (p.InsightsAvailable)
        {
            var sources = InsightsOnSources(p);
            // On when at least one source has consent true; those sources, in ordinal order,
            // become the row's items.
            yield return Row("ubuntu-insights", L.T("Veri paylaşımı (ubuntu-insights)"), sources.Count > 0,
                L.T("Sistem bilgileri onay verilen kaynaklar için Canonical'a gönderilir."), false, true, items: sources);
        }
    }

    private static bool ApportOn(LinuxTrackingProbe p) => GetKey(p.ApportDefaults, "enabled") == "1";
    /// <summary>
    /// Whoopsie counts as on if either the file asks for crash reports or any unit is enabled or
    /// active, so turning it off has to handle both.
    /// </summary>
    private static bool WhoopsieOn(LinuxTrackingProbe p) =>
        string.Equals(GetKey(p.WhoopsieDefaults, "report_crashes"), "true", StringComparison.OrdinalIgnoreCase)
        || p.WhoopsieUnits.Any(u => u.Enabled || u.Active);
    private static bool PopconOn(LinuxTrackingProbe p) =>
        string.Equals(GetKey(p.PopconConf, "PARTICIPATE"), "yes", StringComparison.OrdinalIgnoreCase);
    private static bool MotdOn(LinuxTrackingProbe p) => GetKey(p.MotdNews, "ENABLED") == "1";
    // No recorded opt-out means ubuntu-report has not been told "no".
    private static bool UbuntuReportOn(LinuxTrackingProbe p) =>
        p.UbuntuReportContent is null
        || !System.Text.RegularExpressions.Regex.IsMatch(p.UbuntuReportContent, @"""OptOut""\s*:\s*true",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static List<string> InsightsOnSources(LinuxTrackingProbe p) =>
        p.InsightsConsent.Where(kv => kv.Value).Select(kv => kv.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// What turning <paramref name="id"/> off takes. Null when the knob is absent or already off.
    /// <paramref name="existing"/> keeps the state from before Vallevan's first change.
    /// </summary>
    public static LinuxTrackingPlan? PlanOff(string id, LinuxTrackingProbe p, DateTimeOffset now, LinuxRestoreEntry? existing)
    {
        var writes = new List<FileWrite>();
        var deletes = new List<string>();
        var commands = new List<CommandStep>();
        LinuxRestoreEntry restore;
        // disable --now both drops the boot-time enablement and stops the unit; PlanRestore undoes
        // these as separate enable and start steps.
        IEnumerable<CommandStep> Disable(IEnumerable<UnitState> units) =>
            units.Select(u => new CommandStep("systemctl", ["disable", "--now", u.Unit], true));

        // Every case repeats the same on-test Evaluate uses, so an absent or already-off knob
        // falls through to default and yields null.
        switch (id)
        {
            case "apport" when p.ApportDefaults is { } text && ApportOn(p):
                writes.Add(new FileWrite(ApportFile, SetKey(text, "enabled", "0"), true));
                // The apport service is optional; without one only the file changes and no unit is
                // saved.
                var apportUnits = p.ApportService is { } svc ? new[] { svc } : [];
                commands.AddRange(Disable(apportUnits));
                restore = new LinuxRestoreEntry(id, now) { Files = [new FileSnapshot(ApportFile, true, text, true)], Units = apportUnits };
                break;
            case "whoopsie" when p.WhoopsieInstalled && WhoopsieOn(p):
                if (p.WhoopsieDefaults is { } w)
                    writes.Add(new FileWrite(WhoopsieFile, SetKey(w, "report_crashes", "false"), true));
                // All whoopsie units are disabled, but each saved UnitState keeps its own Enabled
                // and Active flags, so restore brings back only what was on.
                commands.AddRange(Disable(p.WhoopsieUnits));
                restore = new LinuxRestoreEntry(id, now)
                {
                    Files = p.WhoopsieDefaults is null ? [] : [new FileSnapshot(WhoopsieFile, true, p.WhoopsieDefaults, true)],
                    Units = p.WhoopsieUnits,
                };
                break;
            case "popcon" when p.PopconConf is { } conf && PopconOn(p):
                // The value is written quoted; GetKey strips the quotes, so PopconOn then reads
                // "no" and the knob reads as off.
                writes.Add(new FileWrite(PopconFile, SetKey(conf, "PARTICIPATE", "\"no\""), true));
                restore = new LinuxRestoreEntry(id, now) { Files = [new FileSnapshot(PopconFile, true, conf, true)] };
                break;
            case "motd-news" when p.MotdNews is { } motd && MotdOn(p):
                writes.Add(new FileWrite(MotdNewsFile, SetKey(motd, "ENABLED", "0"), true));
                restore = new LinuxRestoreEntry(id, now) { Files = [new FileSnapshot(MotdNewsFile, true, motd, true)] };
                break;
            case "apt-news" when p.ProAvailable && p.AptNews == true:
                commands.Add(new CommandStep("pro", ["config", "set", "apt_news=false"], true));
                restore = new LinuxRestoreEntry(id, now) { AptNews = true };
                break;
            case "ubuntu-report" when p.UbuntuReportAvailable && p.UbuntuReportFile is { } file && UbuntuReportOn(p):
                // The snapshot notes whether the ubuntu-report file existed, and its false root
                // flag makes PlanRestore delete the file again when it did not.
                commands.Add(new CommandStep("ubuntu-report", ["-f", "send", "no"], false));
                restore = new LinuxRestoreEntry(id, now)
                {
                    Files = [new FileSnapshot(file, p.UbuntuReportContent is not null, p.UbuntuReportContent, false)],
                };
                break;
            // The property pattern keeps the computed list, so the commands and the saved entry
            // name the same sources.
            case "ubuntu-insights" when p.InsightsAvailable && InsightsOnSources(p) is { Count: > 0 } sources:
                commands.AddRange(sources.Select(s => new CommandStep("ubuntu-insights", ["consent", s, "--state=false"], false)));
                restore = new LinuxRestoreEntry(id, now) { InsightsSources = sources };
                break;
            default:
                return null;
        }

        // An existing entry wins over the new one, so turning a knob off again keeps the state
        // from before the first change rather than Vallevan's own earlier result.
        return new LinuxTrackingPlan(writes, deletes, commands) { Restore = existing ?? restore };
    }

    /// <summary>Puts back what <paramref name="entry"/> saved: file contents, unit states, options.</summary>
    public static LinuxTrackingPlan PlanRestore(LinuxRestoreEntry entry)
    {
        var writes = new List<FileWrite>();
        var deletes = new List<string>();
        var commands = new List<CommandStep>();
        foreach (var f in entry.Files)
        {
            if (f.Existed && f.Content is not null) writes.Add(new FileWrite(f.Path, f.Content, f.Root));
            // A user file that did not exist before is removed again; a system file is left alone.
            else if (!f.Existed && !f.Root) deletes.Add(f.Path);
        }
        foreach (var u in entry.Units)
        {
            // Enable and start are separate, so a unit that was enabled but stopped is not
            // started.
            if (u.Enabled) commands.Add(new CommandStep("systemctl", ["enable", u.Unit], true));
            if (u.Active) commands.Add(new CommandStep("systemctl", ["start", u.Unit], true));
        }
        // A null AptNews means this entry never changed apt_news, so no pro command is added.
        if (entry.AptNews is { } news)
            commands.Add(new CommandStep("pro", ["config", "set", "apt_news=" + (news ? "true" : "false")], true));
        // Only the sources saved at turn-off time get consent back; those were exactly the ones
        // that had it.
        commands.AddRange(entry.InsightsSources.Select(s => new CommandStep("ubuntu-insights", ["consent", s, "--state=true"], false)));
        return new LinuxTrackingPlan(writes, deletes, commands);
    }

    /// <summary>The <c>apt_news</c> row of <c>pro config show</c>; null when absent or unreadable.</summary>
    public static bool? ParseAptNews(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // The first apt_news row decides; a second column other than true or false, in any
            // case, gives null instead of looking further.
            if (parts.Length >= 2 && parts[0] == "apt_news")
                return parts[1].ToLowerInvariant() switch { "true" => true, "false" => false, _ => null };
        }
        return null;
    }

    /// <summary><c>linux-consent.toml</c> → <c>linux</c>; null for any other name.</summary>
    public static string? InsightsSourceFromFileName(string fileName)
    {
        const string Suffix = "-consent.toml";
        // The length test makes a bare "-consent.toml" give null rather than an empty source name.
        return fileName.EndsWith(Suffix, StringComparison.Ordinal) && fileName.Length > Suffix.Length
            ? fileName[..^Suffix.Length] : null;
    }

    /// <summary>The <c>consent_state</c> value of a consent file; null when it has none.</summary>
    public static bool? ParseInsightsConsent(string? text) =>
        GetKey(text, "consent_state")?.ToLowerInvariant() switch { "true" => true, "false" => false, _ => null };

    /// <summary><c>systemctl is-enabled</c> output; null for an unknown unit or unreadable answer.</summary>
    public static bool? ParseIsEnabled(string output) => output.Trim().Split('\n')[0].Trim() switch
    {
        "enabled" or "enabled-runtime" or "static" or "indirect" or "generated" or "alias" or "linked" or "linked-runtime" => true,
        "disabled" or "masked" or "masked-runtime" => false,
        _ => null,
    };

    /// <summary>
    /// Unlike ParseIsEnabled this never gives null: inactive, failed or empty output all read as
    /// not active.
    /// </summary>
    public static bool ParseIsActive(string output) =>
        output.Trim().Split('\n')[0].Trim() is "active" or "activating" or "reloading";

    /// <summary>The value of the last uncommented <c>key=value</c> line, quotes removed.</summary>
    public static string? GetKey(string? text, string key)
    {
        if (text is null) return null;
        string? value = null;
        // The loop does not stop at the first match, so a later assignment wins: enabled=1
        // followed by enabled=0 reads as "0".
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#')) continue;
            int eq = line.IndexOf('=');
            // Lines with no '=' or an empty key are skipped; the key is matched case-sensitively
            // after trimming, so "enabled = 1" still matches.
            if (eq <= 0 || line[..eq].Trim() != key) continue;
            // Quotes of either kind are trimmed from both ends: PARTICIPATE="yes" gives yes.
            value = line[(eq + 1)..].Trim().Trim('"', '\'');
        }
        return value;
    }

    /// <summary>
    /// Sets <c>key=value</c>: every uncommented line of the key is rewritten, or one line is added
    /// when there is none. Other lines stay byte for byte.
    /// </summary>
    public static string SetKey(string text, string key, string value)
    {
        var lines = text.Split('\n');
        bool found = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            int eq = line.IndexOf('=');
            // Same matching rules as GetKey, so every line GetKey could read is rewritten; the new
            // line drops any indentation or spacing around '='.
            if (line.StartsWith('#') || eq <= 0 || line[..eq].Trim() != key) continue;
            lines[i] = $"{key}={value}";
            found = true;
        }
        var result = string.Join('\n', lines);
        if (found) return result;
        // An appended line always ends with a newline, and a missing final newline is added first:
        // "a=1" becomes "a=1\nkey=value\n", empty text becomes "key=value\n".
        return result.Length == 0 || result.EndsWith('\n') ? $"{result}{key}={value}\n" : $"{result}\n{key}={value}\n";
    }
}
