using System.Net;
using System.Net.Sockets;

using System.Text.RegularExpressions;

namespace Vallevan.Core.Privacy;

/// <summary>
/// What the cookie scrub spares. Host matching is the same rule browsers use
/// for cookies: "example.com" also protects "mail.example.com".
/// </summary>
public static partial class CookieFilter
{
    /// <summary>
    /// Public Suffix List, pared to a set of second-level rules, so that
    /// "user.github.io" stays a site of its own instead of collapsing to
    /// "github.io". Small on purpose: a miss only yields a less specific grouping.
    /// </summary>
    private static readonly HashSet<string> SecondLevelSuffixes = new(StringComparer.Ordinal)
    {
        "com.tr", "org.tr", "net.tr", "gov.tr", "edu.tr", "k12.tr", "bel.tr",
        "gen.tr", "av.tr", "biz.tr", "info.tr", "web.tr", "tv.tr", "pol.tr", "tsk.tr",
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk",
        "com.au", "net.au", "org.au", "edu.au", "gov.au",
        "co.jp", "ne.jp", "or.jp", "ac.jp",
        "com.br", "com.cn", "com.mx", "co.nz", "co.za", "co.in", "co.kr",
        "com.sg", "com.ar", "com.co", "co.il", "com.hk", "com.tw",
        "github.io", "gitlab.io", "blogspot.com", "herokuapp.com", "vercel.app",
        "netlify.app", "pages.dev", "web.app", "firebaseapp.com",
    };

    public static string NormalizeHost(string host) => host.Trim().Trim('.').ToLowerInvariant();

    // ── keep-list input VALIDATION (Settings) ───────────────────────────────

    /// <summary>
    /// The bare host these rules match against, or <c>null</c> when
    /// <paramref name="input"/> isn't one. People type what they see in an
    /// address bar — a scheme, a trailing slash, a port — and a raw entry
    /// like that can never match. Anything that can become a host (a URL, a
    /// hostname with a stray suffix) is normalised; the rest is rejected.
    /// </summary>
    public static string? NormalizeDomain(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        var s = input.Trim().ToLowerInvariant();

        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];

        // drop path / query / fragment
        var cut = s.IndexOfAny(['/', '?', '#']);
        if (cut >= 0) s = s[..cut];

        // user:pass@host
        var at = s.LastIndexOf('@');
        // The path is already cut, so an '@' in it can't reach here; the last '@' ends any
        // credentials.
        if (at >= 0) s = s[(at + 1)..];

        // ":443"
        var port = s.IndexOf(':');
        // Any colon cuts, so bracketed IPv6 input is left as "[" and fails the regex below.
        if (port >= 0) s = s[..port];

        s = s.Trim('.');

        if (s.StartsWith("www.", StringComparison.Ordinal)
            && s.Count(c => c == '.') >= 2)
            s = s[4..];

        // a dotted IPv4 address is a host in its own right
        if (IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
            && s.Count(c => c == '.') == 3) return s;

        // The pattern needs at least one dot, so single-label names such as "localhost" are
        // rejected.
        return DomainRegex().IsMatch(s) ? s : null;
    }

    // letters/digits/hyphens per label, >= 2-char TLD, nothing else — no
    // schemes, wildcards, paths, ports, spaces; stray dots rejected
    [GeneratedRegex(@"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9-]{2,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex DomainRegex();

    /// <summary>
    /// A keep entry protects its host AND subdomains.
    /// </summary>
    public static bool Matches(string host, string domain)
    {
        var h = NormalizeHost(host);
        var d = NormalizeHost(domain);
        // The dot check keeps "notexample.com" from matching "example.com". An empty domain
        // matches nothing, and a host only matches entries at or above it, never below.
        return d.Length > 0 && (h == d || (h.Length > d.Length && h.EndsWith(d, StringComparison.Ordinal)
                                           && h[h.Length - d.Length - 1] == '.'));
    }

    public static bool IsKept(string host, IEnumerable<string> keepDomains)
        => keepDomains.Any(d => Matches(host, d));

    /// <summary>Split hosts into (to delete, to spare).</summary>
    public static (IReadOnlyList<string> Delete, IReadOnlyList<string> Spare) Partition(
        IEnumerable<string> hosts, IReadOnlyCollection<string> keepDomains)
    {
        var del = new List<string>();
        var spare = new List<string>();
        // Distinct is case-sensitive, so "A.com" and "a.com" both land in a list even though
        // matching ignores case.
        foreach (var h in hosts.Distinct(StringComparer.Ordinal))
            (IsKept(h, keepDomains) ? spare : del).Add(h);
        return (del, spare);
    }

    // ── grouping & suggestions ──────────────────────────────────────────────

    /// <summary>
    /// The site a cookie host belongs to: "mail.google.co.uk" → "google.co.uk",
    /// "www.amazon.com.tr" → "amazon.com.tr". IP addresses and hosts with at
    /// most two labels come back as they are.
    /// </summary>
    public static string RegistrableDomain(string host)
    {
        var h = NormalizeHost(host);
        if (IPAddress.TryParse(h, out _)) return h;

        var labels = h.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Also covers a bare suffix like "co.uk", which is kept rather than treated as a site.
        if (labels.Length <= 2) return h;

        var two = labels[^2] + "." + labels[^1];
        // "a.b.co.uk" → "b.co.uk"; without a listed suffix, "a.b.example.com" → "example.com".
        return SecondLevelSuffixes.Contains(two) ? string.Join('.', labels[^3..]) : two;
    }

    /// <summary>
    /// Cookies grouped by site, busiest first.
    /// <paramref name="hosts"/>: (browser key, host-with-count).
    /// </summary>
    public static IReadOnlyList<CookieSite> GroupSites(
        IEnumerable<(string Browser, CookieHostCount Host)> hosts) =>
        hosts.GroupBy(x => RegistrableDomain(x.Host.Host), StringComparer.Ordinal)
            .Where(g => g.Key.Length > 0)
            .Select(g => new CookieSite(
                g.Key,
                g.Sum(x => x.Host.Count),
                g.Select(x => x.Browser).Distinct(StringComparer.Ordinal)
                    .OrderBy(b => b, StringComparer.Ordinal).ToList()))
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Domain, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The sites worth PROPOSING as keep entries — the busiest ones the user
    /// isn't already protecting.
    /// </summary>
    public static IReadOnlyList<CookieSite> Suggestions(
        IEnumerable<CookieSite> sites, IEnumerable<string> alreadyKept,
        int max = 8, int minCookies = 3)
    {
        // A kept subdomain like "mail.foo.com" does not suppress the site "foo.com", because
        // Matches only spares hosts at or below the kept entry.
        var kept = alreadyKept.Select(NormalizeHost).ToList();
        return sites.Where(s => s.Count >= minCookies
                                && !kept.Any(k => Matches(s.Domain, k)))
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Domain, StringComparer.Ordinal)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// The union of an entry list's domains — order kept. Only entries for
    /// <paramref name="browserKey"/> PLUS the any-browser ones count.
    /// </summary>
    public static IReadOnlyList<string> KeepDomainsFor(
        IEnumerable<CookieKeepEntry> list, string? browserKey) =>
        list.Where(e => string.IsNullOrEmpty(e.Browser)
                        || string.Equals(e.Browser, browserKey, StringComparison.OrdinalIgnoreCase))
            .Select(e => NormalizeDomain(e.Domain))
            .Where(d => d != null)
            .Select(d => d!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
