using System.Text.RegularExpressions;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// The words a program goes by. <see cref="Product"/> is its own names in normal form.
/// <see cref="Publisher"/> is the normal forms of its publisher. <see cref="UnderPublisher"/> holds the
/// product forms plus what remains of its display name once a publisher form is cut off its start.
/// </summary>
public sealed record ProgramNames(
    IReadOnlySet<string> Product,
    IReadOnlySet<string> Publisher,
    IReadOnlySet<string> UnderPublisher)
{
    /// <summary>
    /// No names at all — nothing to match against.
    /// </summary>
    public static readonly ProgramNames None = new(new HashSet<string>(), new HashSet<string>(), new HashSet<string>());

    /// <summary>
    /// Publisher forms alone are not enough to match, since a publisher covers many programs.
    /// </summary>
    public bool IsEmpty => Product.Count == 0 && UnderPublisher.Count == 0;

    public bool MatchesProduct(string name) => Product.Contains(NameForms.Normalize(name));
    public bool MatchesPublisher(string name) => Publisher.Contains(NameForms.Normalize(name));
    public bool MatchesUnderPublisher(string name) => UnderPublisher.Contains(NameForms.Normalize(name));
}

/// <summary>
/// Turns the strings a machine holds for an installed program — a display name, a publisher, an
/// install folder, the executable that runs it — into a small set of normal forms safe to compare:
/// lowercase letters and digits, whatever punctuation, spacing, or version was there before.
/// </summary>
public static partial class NameForms
{
    /// <summary>
    /// Lowercased, with everything that is not a letter (of any script), a digit, or one of
    /// <c># &amp; + @</c> removed.
    /// </summary>
    public static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "";
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name.Trim().ToLowerInvariant())
        {
            // Letters are kept in any script, so a name in non-Latin script still yields a
            // comparable form.
            var kept = char.IsLetterOrDigit(ch)       // all of \p{L}, including the fullwidth Latin a reader types as ａｄｏｂｅ
                    || ch is '#' or '&' or '+' or '@'  // "Notepad++" stays distinct from "Notepad"
                ;
            if (kept)
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Whether a normalized form is specific enough to match on alone: at least three characters, not
    /// all digits, not a generic word, and not allowlisted.
    /// </summary>
    public static bool IsUsable(string normalized)
    {
        if (normalized.Length < 3)
            return false;
        // An all-digit form is refused even when long enough.
        if (normalized.All(char.IsAsciiDigit))          // "4508" — a version or a build number, never an identity
            return false;
        if (Generic.Contains(normalized))               // a common English word as an entry's whole name
            return false;
        // Unlike IsUsableBase, this also checks the allowlist, so a form can be a valid publisher
        // base but not a usable product form.
        return !LeftoverMatcher.IsAllowlisted(normalized);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\s*[\(\[][^\)\]]*[\)\]]\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingBracket();

    /// <summary>
    /// Only a version set off by space, underscore or hyphen is removed, so "Office2019" keeps its
    /// digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[\s_\-]+v?\d+(?:[.\-_]\d+)*[a-z]?\d*\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrailingVersion();

    [System.Text.RegularExpressions.GeneratedRegex(@"[\s_\-]+(?:x64|x86|amd64|arm64|64[\s\-]?bit|32[\s\-]?bit|win64|win32)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrailingArchitecture();

    /// <summary>
    /// <c>"Microsoft Visual Studio Code (User)"</c> → <c>"Microsoft Visual Studio Code"</c>, etc. Iterates
    /// because each kind of decoration can be stacked on another (<c>"App v2.1.3 (x64)"</c>), and stops the
    /// instant nothing more comes off — which also keeps a name that is decoration all the way down from
    /// being stripped into nothing.
    /// </summary>
    public static string StripDecorations(string displayName)
    {
        var s = displayName.Trim();
        while (true)
        {
            var stripped = TrailingBracket().Replace(s, "");
            stripped = TrailingVersion().Replace(stripped, "");
            stripped = TrailingArchitecture().Replace(stripped, "");
            // Separators left dangling at the end once a decoration is gone.
            stripped = stripped.TrimEnd([' ', '-', '_', ',', '.']);
            // When stripping would leave nothing, the trimmed original is returned, so a name made
            // only of decorations is kept whole.
            if (stripped.Length == 0)
                return displayName.Trim();
            // Stop once a pass removes nothing; each pass that continues shortens the text, so the
            // loop always ends.
            if (stripped == s)
                return s;
            s = stripped;
        }
    }

    /// <summary>
    /// The forms of the company: the whole publisher name normalized, and the concatenation of those of
    /// its tokens that <c>LeftoverMatcher.Tokens</c> keeps. Each is taken only if usable as a base.
    /// </summary>
    public static IReadOnlySet<string> PublisherForms(string? publisher)
    {
        var forms = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(publisher))
            return forms;
        var whole = Normalize(publisher);
        // Publishers named Microsoft or Windows give no forms of their own.
        if (whole.StartsWith("microsoft", StringComparison.Ordinal) || whole.StartsWith("windows", StringComparison.Ordinal))
            return forms;
        if (IsUsableBase(whole))
            forms.Add(whole);
        var special = LeftoverMatcher.Tokens(publisher);
        // Kept tokens are joined in the order they appear in the publisher, so the result can
        // prefix-match a normalized display name.
        var remains = string.Concat(OrderedTokens(publisher).Where(special.Contains));
        if (IsUsableBase(remains))
            forms.Add(remains);
        return forms;
    }

    /// <summary>
    /// Splits on every non-letter, non-digit character, including the # &amp; + @ that Normalize
    /// keeps.
    /// </summary>
    private static IEnumerable<string> OrderedTokens(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
            else if (sb.Length > 0)
            {
                yield return sb.ToString();
                sb.Clear();
            }
        }
        if (sb.Length > 0)
            yield return sb.ToString();
    }

    /// <summary>
    /// A name of three characters or more that is not all digits and not a generic word.
    /// </summary>
    private static bool IsUsableBase(string normalized)
        => normalized.Length >= 3 && !normalized.All(char.IsAsciiDigit) && !Generic.Contains(normalized);

    /// <summary>
    /// Whether a token is specific enough to identify a company: the same test as a publisher base.
    /// </summary>
    public static bool IsMeaningfulToken(string token) => IsUsableBase(token);

    public static ProgramNames For(InstalledProgram p, string installFolder)
        => Build(p.DisplayName, p.Publisher, installFolder, MainExecutable(p), IsGuidLike(p.KeyName) ? null : p.KeyName);

    public static ProgramNames ForPortable(string folder, string exeName)
        => Build(WinPath.FileName(folder.TrimEnd('\\', '/')), null, folder, exeName, null);

    /// <summary>
    /// Store packages are registered under a vendor-prefixed identity ("<c>Microsoft.WindowsCalculator</c>");
    /// the part before the first dot is taken as the publisher, the rest as the program's name.
    /// </summary>
    public static ProgramNames ForPackage(string packageName)
    {
        int dot = packageName.IndexOf('.');
        // A leading dot or a dot at the end leaves the whole identity as the name, with no
        // publisher for a leading dot; for example "Microsoft.WindowsCalculator" gives name
        // "WindowsCalculator" and publisher "Microsoft".
        return Build(dot > 0 && dot + 1 < packageName.Length
                ? packageName[(dot + 1)..]
                : packageName,
            dot > 0 ? packageName[..dot] : null, null, null, null);
    }

    /// <summary>
    /// Vocabulary far too common to be a program's identity on its own.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "app", "apps", "application", "applications", "bin", "bin64", "cache", "caches", "client",
        "common", "commonfiles", "config", "core", "data", "default", "desktop", "documents", "downloads",
        "files", "helper", "install", "installer", "launcher", "lib", "lib64", "local", "locallow", "logs",
        "log", "main", "music", "packages", "pictures", "plugins", "profile", "profiles", "program",
        "programs", "roaming", "runtime", "service", "services", "settings", "setup", "shared", "start",
        "startmenu", "system", "system32", "temp", "tmp", "tools", "uninst", "uninstall", "uninstaller",
        "unins000", "unins001", "update", "updater", "user", "users", "videos", "win32", "win64",
        "windows", "x64", "x86", "amd64", "arm64", "software", "classes", "clients", "policies",
        "wow6432node", "vendor", "resources", "assets", "addins", "extensions", "crashpad", "crashreports",
        "crashdumps", "backup", "backups", "home", "new", "old", "test", "demo", "help", "docs", "readme",
        "license", "updates", "download", "browser", "player", "game", "games", "studio", "suite",
        "manager", "center", "agent", "driver", "drivers", "framework", "sdk", "toolkit",
        "redistributable", "runtimes", "server", "host", "daemon", "monitor",
    };

    /// <param name="displayName">The name as printed.</param>
    /// <param name="publisher">The registry's publisher string, raw.</param>
    /// <param name="installFolder">The program's own folder, when it has one.</param>
    /// <param name="exeName">The executable that runs the program, when one has been identified.</param>
    /// <param name="keyName">The registry key name, when it is itself a name.</param>
    private static ProgramNames Build(string displayName, string? publisher, string? installFolder, string? exeName, string? keyName)
    {
        var product = new HashSet<string>(StringComparer.Ordinal);
        void add(string? raw)
        {
            var n = Normalize(raw);
            if (IsUsable(n))
                product.Add(n);
        }

        add(displayName);
        // Both the raw and the stripped name are added, so either printed form matches.
        var decorated = StripDecorations(displayName);
        add(decorated);
        if (!string.IsNullOrWhiteSpace(installFolder))
            add(WinPath.FileName(installFolder.TrimEnd('\\', '/')));
        if (!string.IsNullOrWhiteSpace(exeName))
            add(Path.GetFileNameWithoutExtension(WinPath.FileName(exeName)));
        if (!string.IsNullOrWhiteSpace(keyName))
            add(keyName);

        var publisherForms = PublisherForms(publisher);
        // Beneath the publisher: the product forms, plus what is left of the display name, plain and
        // undecorated, once a publisher form is cut off its start.
        var underPublisher = new HashSet<string>(product, StringComparer.Ordinal);
        // Both plain and stripped names are tried; for example publisher form "adobe" and name
        // "Adobe Acrobat" leave "acrobat".
        foreach (var whole in new[] { Normalize(displayName), Normalize(decorated) })
            foreach (var bases in publisherForms)
            {
                // A form equal to the whole name is skipped, so the cut never leaves an empty
                // remainder.
                if (whole.Length <= bases.Length || !whole.StartsWith(bases, StringComparison.Ordinal))
                    continue;
                var leftoverName = whole[bases.Length..];
                if (NameForms.IsUsable(leftoverName))
                    underPublisher.Add(leftoverName);
            }
        return new(product, publisherForms, underPublisher);
    }

    /// <summary>
    /// The file name of the program's own executable, from its DisplayIcon value: the text before the
    /// first comma (the icon convention appends ",0"). An icon that is not an .exe is refused.
    /// </summary>
    public static string? MainExecutable(InstalledProgram p)
    {
        if (string.IsNullOrWhiteSpace(p.DisplayIcon))
            return null;
        // The path is taken before the first comma, so ",0" and similar icon indexes are dropped.
        var iconPath = WinPath.Clean(p.DisplayIcon.Split(',')[0]);
        if (WinPath.Extension(iconPath) != ".exe")
            return null;
        return WinPath.FileName(iconPath);
    }

    /// <summary>
    /// A key name that is a braced GUID, never a program name.
    /// </summary>
    private static bool IsGuidLike(string s)
        => s.Trim().StartsWith('{') && Guid.TryParse(s.Trim(), out _);
}
