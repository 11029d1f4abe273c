using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// A <c>.lnk</c> that fails the judgement, together with the
/// root it was found under and the judgement itself.
/// </summary>
public sealed record ShortcutCandidate(
    string LinkPath,
    ShortcutRoot Root,
    ShortcutJudgement Judgement)
{
    /// <summary>Shortcut name — the file name without its <c>.lnk</c> extension.</summary>
    public string Name => WinPath.FileName(LinkPath) is var file
        && file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
        ? file[..^".lnk".Length]
        : file;
}

/// <summary>
/// Walks the shortcut roots enumerating <c>.lnk</c> files and
/// yields one candidate per broken file, **deduped case-insensitively** on the
/// path (a shortcut that appears under several roots is judged and reported exactly
/// once). Directory lists come through the injected lister and file
/// contents through the injected reader, so the scanner stays testable with an
/// injected lister and an injected handle probe.
/// </summary>
public sealed class BrokenShortcutScanner(
    Func<ShortcutRoot, IEnumerable<string>> listLinks,
    Func<string, byte[]?> readFile,
    ShortcutProbe probe,
    Func<string, string>? shellTarget = null)
{
    /// <summary>
    /// Returns one <see cref="ShortcutCandidate"/> per broken <c>.lnk</c> across
    /// <paramref name="roots"/> — the age filter is a consumer-side rendering
    /// choice, so candidates already failing are carried
    /// with their judgement rather than dropped.
    /// </summary>
    public IReadOnlyList<ShortcutCandidate> Scan(
        IEnumerable<ShortcutRoot> roots,
        CancellationToken ct,
        Action<string>? progress = null)
    {
        // Broken shortcuts are collected in walk order: roots in the order given, files in the
        // order the lister yields them.
        var result = new List<ShortcutCandidate>();
        // Case-insensitive set, so one path spelled with different casing under two roots is
        // judged and reported only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            // A root whose directory is null or empty is skipped before progress is reported or
            // the lister is called.
            if (string.IsNullOrEmpty(root.Directory)) continue; // env-unset root
            progress?.Invoke(root.Label);
            foreach (var lnk in listLinks(root))
            {
                // Cancellation is checked once per listed entry, so a long root can be stopped
                // partway through.
                ct.ThrowIfCancellationRequested();
                // Entries the lister yields with any other extension are skipped before dedup, so
                // they never occupy a slot in the seen set.
                if (WinPath.Extension(lnk) != ".lnk") continue;
                if (!seen.Add(lnk)) continue; // same path reachable via overlapping roots
                // A null read is still judged, with null fields, so an unreadable link gets a
                // verdict instead of being dropped.
                var bytes = readFile(lnk);
                var fields = bytes is null ? null : ShellLinkParser.Parse(bytes);
                var judgement = BrokenShortcutRules.Judge(fields, probe,
                    shellTarget is null ? null : () => shellTarget(lnk));
                // Only these three verdicts are reported; every other verdict is left out of the
                // result.
                if (judgement.Verdict is ShortcutVerdict.Broken
                    or ShortcutVerdict.UnresolvableShellTarget
                    or ShortcutVerdict.MalformedTarget)
                    result.Add(new(lnk, root, judgement));
            }
        }
        return result;
    }
}
