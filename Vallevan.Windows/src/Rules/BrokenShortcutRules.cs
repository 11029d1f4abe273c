/*
 * Judges whether a shortcut's target exists, doing every lookup through a ShortcutProbe whose
 * delegates supply path presence, drive state, environment expansion and folder alias pairs. Judge
 * gathers candidate targets from the parsed link and passes each to JudgeTarget. It returns the
 * first verdict that is not Broken, or the first candidate's verdict if every candidate is Broken.
 * JudgeTarget sets aside targets it cannot judge, checks the drive, then the path, then its
 * equivalent-folder forms. Fake builds a probe from in-memory sets for tests.
 */
using System.Text.RegularExpressions;

using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Decides whether a shortcut points at something that exists. Every place it could look is
/// handed to it as a value, so a probe can be a fake and the rules can be exercised on any
/// machine.
///
/// Targets that cannot be judged are skipped rather than reported: shell items, URLs,
/// network and device paths, relative paths, Store app folders under WindowsApps and
/// drives that are not present. A missing target is also tried under each equivalent
/// folder before it is called broken.
/// </summary>
public sealed record ShortcutProbe(
    Func<string, PathPresence> Presence,
    Func<char, DriveState> Drive,
    Func<string, string> ExpandEnvironment,
    IReadOnlyList<(string Alias, string Real)> EquivalentFolders)
{
    /// <summary>
    /// If the expansion delegate throws ArgumentException, the text comes back unexpanded, so the
    /// raw string is what gets judged.
    /// </summary>
    public string Expand(string s)
    {
        try
        {
            return ExpandEnvironment(s);
        }
        catch (ArgumentException)
        {
            return s;
        }
    }

    /// <summary>Tests inject a probe built from value maps, no file system involved.</summary>
    public static ShortcutProbe Fake(
        IEnumerable<string>? existing = null,
        IReadOnlyDictionary<char, DriveState>? drives = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IEnumerable<string>? unknown = null,
        IReadOnlyList<(string Alias, string Real)>? equivalents = null)
    {
        // Trailing backslashes are trimmed and comparison ignores case, so "C:\Tools\" and
        // "c:\tools" are one entry.
        var have = new HashSet<string>((existing ?? []).Select(x => x.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // The unknown set is checked before the existing set, so a path listed in both reports
        // Unknown.
        var denied = new HashSet<string>((unknown ?? []).Select(x => x.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // With no drive map only C is Fixed; with a map, any letter absent from it is Missing.
        return new ShortcutProbe(
            p => denied.Contains(p.TrimEnd('\\')) ? PathPresence.Unknown : have.Contains(p.TrimEnd('\\')) ? PathPresence.Exists : PathPresence.Missing,
            d => drives is null
                ? (char.ToUpperInvariant(d) == 'C' ? DriveState.Fixed : DriveState.Missing)
                : drives.GetValueOrDefault(char.ToUpperInvariant(d), DriveState.Missing),
            s =>
            {
                // Each %name% is replaced case-insensitively in dictionary order; names not in the
                // map stay as written.
                if (environment is null) return s;
                foreach (var (k, v) in environment)
                    s = s.Replace("%" + k + "%", v, StringComparison.OrdinalIgnoreCase);
                return s;
            },
            equivalents ?? []);
    }
}

public sealed record ShortcutJudgement(ShortcutVerdict Verdict, string? Target, string Reason);

public static partial class BrokenShortcutRules
{
    /// <summary>
    /// The shellTarget delegate is invoked lazily, only when the link has an ID list and yields no
    /// path at all.
    /// </summary>
    public static ShortcutJudgement Judge(ShellLinkInfo? link, ShortcutProbe probe, Func<string?>? shellTarget = null)
    {
        if (link is null)
            return new(ShortcutVerdict.Skipped, null, L.T("kısayol dosyası okunamadı"));
        if (link.IsAdvertised)
            return new(ShortcutVerdict.Skipped, null, L.T("Windows Installer kısayolu (hedefi ürün kodu)"));
        if (link.IsNetworkTarget)
            return new(ShortcutVerdict.Skipped, null, L.T("hedef bir ağ paylaşımında"));

        // Candidate order matters: the stored path comes first, then the expanded environment
        // form.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(link.TargetPath))
            candidates.Add(link.TargetPath!);
        if (!string.IsNullOrWhiteSpace(link.EnvironmentTarget))
            candidates.Add(probe.Expand(link.EnvironmentTarget!));

        if (candidates.Count == 0 && link.HasIdList)
        {
            var resolved = shellTarget is null ? null : shellTarget();
            if (!string.IsNullOrWhiteSpace(resolved))
                candidates.Add(resolved!);
        }

        if (candidates.Count == 0)
            return new(ShortcutVerdict.Skipped, null, L.T("hedef yolu yok (Store uygulaması ya da kabuk öğesi)"));

        // Alternatives are tried only after a Broken first result; an Ok or Skipped first result
        // is returned as is. For example, if TargetPath is missing but the expanded
        // EnvironmentTarget exists, the second candidate's Ok is returned.
        var first = JudgeTarget(candidates[0], probe);
        if (first.Verdict != ShortcutVerdict.Broken)
            return first;

        foreach (var alternative in candidates.Skip(1))
        {
            var j = JudgeTarget(alternative, probe);
            if (j.Verdict != ShortcutVerdict.Broken)
                return j;
        }
        // When all candidates are Broken, the reason reported is the first candidate's.
        return first;
    }

    public static ShortcutJudgement JudgeTarget(string? rawTarget, ShortcutProbe probe)
    {
        if (string.IsNullOrWhiteSpace(rawTarget))
            return new(ShortcutVerdict.Skipped, null, L.T("hedef yolu yok (Store uygulaması ya da kabuk öğesi)"));

        // Shell and URL tests run both before and after expansion, because expansion can produce
        // such a prefix.
        var t = WinPath.Clean(rawTarget);
        if (IsShellItem(t))
            return new(ShortcutVerdict.Skipped, t, L.T("kabuk öğesi"));
        if (IsUrl(t))
            return new(ShortcutVerdict.Skipped, t, L.T("adres (URL)"));

        t = probe.Expand(t);
        if (IsShellItem(t))
            return new(ShortcutVerdict.Skipped, t, L.T("kabuk öğesi"));
        if (IsUrl(t))
            return new(ShortcutVerdict.Skipped, t, L.T("adres (URL)"));
        // \\?\UNC\ must be tested before \\?\; otherwise a long-form share would be stripped and
        // judged as a local path.
        if (t.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return new(ShortcutVerdict.Skipped, t, L.T("ağ yolu"));
        if (t.StartsWith(@"\\.\", StringComparison.Ordinal))
            return new(ShortcutVerdict.Skipped, t, L.T("aygıt yolu"));
        // Stripping turns "\\?\C:\x" into "C:\x"; anything still starting with \\ is a UNC share.
        if (t.StartsWith(@"\\?\", StringComparison.Ordinal))
            t = t[4..];
        if (t.StartsWith(@"\\", StringComparison.Ordinal))
            return new(ShortcutVerdict.Skipped, t, L.T("ağ yolu"));
        // Forward slashes are normalised before the drive test, so "C:/x" counts as a drive path.
        t = t.Replace('/', '\\');

        if (!IsDrivePath(t))
            return new(ShortcutVerdict.Skipped, t, L.T("göreli ya da tanınmayan hedef"));

        if (t.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            return new(ShortcutVerdict.Skipped, t, L.T("Store uygulaması klasörü (izinle kapalı)"));

        char drive = char.ToUpperInvariant(t[0]);
        var state = probe.Drive(drive);
        // Unknown and Missing drives are both skipped; Fixed, Removable, CdRom and other states
        // fall through to the path check.
        switch (state)
        {
            case DriveState.Unknown:
            case DriveState.Missing:
                return new(ShortcutVerdict.Skipped, t, L.T($"{drive}: sürücüsü takılı değil"));
            case DriveState.Network:
                return new(ShortcutVerdict.Skipped, t, L.T("ağ sürücüsü"));
        }

        // A Missing result falls through to the equivalent folders.
        switch (probe.Presence(t))
        {
            case PathPresence.Exists:
                return new(ShortcutVerdict.Ok, t, L.T("hedef var"));
            case PathPresence.Unknown:
                return new(ShortcutVerdict.Skipped, t, L.T("hedefe erişilemedi (izin)"));
        }

        // The first equivalent that exists wins, and the Ok result carries that mapped path rather
        // than the original.
        foreach (var alt in Equivalents(t, probe.EquivalentFolders))
        {
            if (probe.Presence(alt) == PathPresence.Exists)
                return new(ShortcutVerdict.Ok, alt, L.T("hedef eşdeğer klasörde var"));
        }

        // Reaching here on removable or optical media means the path was not found on whatever
        // medium is currently in the drive.
        if (state is DriveState.Removable or DriveState.CdRom)
            return new(ShortcutVerdict.Broken, t, L.T($"hedef çıkarılabilir {drive}: sürücüsünde yok; başka bir disk takılı olabilir"));
        return new(ShortcutVerdict.Broken, t, L.T("hedef bulunamıyor"));
    }

    /// <summary>Shell objects and other non-file targets that are never judged.</summary>
    public static bool IsShellItem(string t) =>
        t.StartsWith("::", StringComparison.Ordinal) ||
        t.StartsWith("shell:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A letter followed by at least one more scheme character before the colon, so "C:\x" fails
    /// but "ms-settings:" matches.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9+.\\-]+:")]
    private static partial Regex UrlScheme();

    /// <summary>A scheme-like prefix of two or more characters, so a drive letter is not taken for one.</summary>
    public static bool IsUrl(string t) => UrlScheme().IsMatch(t);

    /// <summary>
    /// "C:" and "C:foo" are rejected because the third character must be a backslash.
    /// </summary>
    public static bool IsDrivePath(string t) =>
        t.Length >= 3 && char.IsAsciiLetter(t[0]) && t[1] == ':' && t[2] == '\\';

    /// <summary>
    /// The same path under each equivalent folder, in either direction: an alias path is
    /// mapped to its real folder and a real path to its alias.
    /// </summary>
    public static IEnumerable<string> Equivalents(string path, IReadOnlyList<(string Alias, string Real)> pairs)
    {
        foreach (var (alias, real) in pairs)
        {
            // Pairs with an empty side are ignored, since an empty prefix would match every path.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(real))
                continue;
            // The alias is tested first. With alias "C:\Documents and Settings" and real
            // "C:\Users", "C:\Documents and Settings\a\x.exe" yields "C:\Users\a\x.exe".
            if (StartsWithFolder(path, alias))
                yield return real.TrimEnd('\\') + path[alias.TrimEnd('\\').Length..];
            else if (StartsWithFolder(path, real))
                yield return alias.TrimEnd('\\') + path[real.TrimEnd('\\').Length..];
        }
    }

    private static bool StartsWithFolder(string path, string folder)
    {
        var f = folder.TrimEnd('\\');
        // The appended backslash makes the match end on a whole segment, so "C:\Users2\x" does not
        // match "C:\Users", and the folder path alone does not match itself.
        return path.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
