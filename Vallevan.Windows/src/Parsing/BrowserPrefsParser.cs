/*
 * Pulls the homepage, startup pages and default search, plus the proxy for Firefox, out of browser
 * profile text into a BrowserStartupPrefs. Chromium parses two JSON documents with TryParse and
 * walks them with Get and Str. It takes each path from Preferences and falls back to Secure
 * Preferences only when that path is absent. Firefox runs FirefoxPrefs over prefs.js, which reads
 * each user_pref line with ReadJsString, then picks values from the resulting map. Chromium
 * returns null when neither document parses; Firefox returns null only when its text is null.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Vallevan.Windows.Security;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Extracts startup-relevant settings from browser profile files. Watching
/// these catches hijackers that change the homepage, default search engine or
/// pin a proxy outside any Run key or policy hive.
/// </summary>
public static class BrowserPrefsParser
{
    public static BrowserStartupPrefs? Chromium(string browser, string? profile,
        string? preferences, string? securePreferences)
    {
        using var prefs = TryParse(preferences);
        using var secure = TryParse(securePreferences);
        if (prefs is null && secure is null) return null;

        // Preferences is read first; Secure Preferences fills in what it lacks.
        JsonElement? Lookup(params string[] path) =>
            Get(prefs?.RootElement, path) ?? Get(secure?.RootElement, path);

        var search = Lookup("default_search_provider_data", "template_url_data");

        string? searchName = null;
        string? searchUrl = null;
        // A positive integer prepopulate_id stops url and names from being read, so both search
        // fields stay null; a zero, negative, non-integer or missing id lets them be read.
        bool legacy = search is { } s
                      && s.ValueKind is JsonValueKind.Object
                      && Get(s, "prepopulate_id") is { ValueKind: JsonValueKind.Number } pid
                      && pid.TryGetInt32(out var n) && n > 0;

        if (search is { } st && st.ValueKind == JsonValueKind.Object && !legacy)
        {
            searchUrl = Str(Get(st, "url"));
            searchName = Str(Get(st, "short_name")) ?? Str(Get(st, "keyword"));
        }

        // Fallback is by path, not by value: if Preferences holds homepage with a non-string kind,
        // Get still returns it, Secure Preferences is not consulted, and Str turns it into null.
        var homepage = Str(Lookup("homepage"));
        if (Lookup("homepage_is_newtabpage") is { } newtab
            && newtab.ValueKind is JsonValueKind.True)
            // With the new tab page as homepage, a stored homepage URL is not in effect.
            homepage = null;

        var startup = new List<string>();
        // Startup URLs are listed only when restore_on_startup is the integer 4 and startup_urls
        // is an array. Entries that are not non-blank strings are dropped; otherwise the list
        // stays empty.
        if (Lookup("session", "restore_on_startup") is { } restore
            && restore.ValueKind is JsonValueKind.Number
            && restore.TryGetInt32(out var mode) && mode == 4
            && Lookup("session", "startup_urls") is { ValueKind: JsonValueKind.Array } urls)
            startup.AddRange(urls.EnumerateArray().Select(e => Str(e)).OfType<string>());

        return new BrowserStartupPrefs(browser, profile, searchName, searchUrl, homepage, startup);
    }

    /// <summary>
    /// Firefox keeps the proxy under its own keys and has no Secure Preferences
    /// equivalent, so here every field is plain.
    /// </summary>
    public static BrowserStartupPrefs? Firefox(string? profile, string? prefsJs)
    {
        if (prefsJs is null) return null;
        var p = FirefoxPrefs(prefsJs);

        // This local Str shadows the JSON helper and accepts only string values, so an integer or
        // boolean stored under a string pref reads as null.
        string? Str(string name) => p.TryGetValue(name, out var v) && v is string s
                                    && s.Trim().Length > 0
            ? s.Trim() : null;

        var home = Str("browser.startup.homepage");
        // The homepage may hold several pages joined by '|'. "a.com | b.com" gives [a.com, b.com]:
        // the first becomes the homepage and the whole list the startup pages. A single page
        // leaves the startup list empty.
        var homes = (home ?? "").Split(
            '|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        int? Int(string name) => p.TryGetValue(name, out var v) && v is int i ? i : null;
        // keyword.URL stands in as the search URL.
        var search = Str("keyword.URL");

        var engine = Str("browser.search.defaultenginename");

        // Only mode 1 pins an address and 2 a proxy script, which are the two
        // worth surfacing.
        var mode = Int("network.proxy.type");
        string? proxy = null;
        if (mode == 1)
        {
            // Host and port are chosen independently, each from the first of http, ssl and socks
            // that is set. A host "p" only in network.proxy.socks plus 3128 only in http_port
            // gives "p:3128".
            var host = Str("network.proxy.http") ?? Str("network.proxy.ssl") ?? Str("network.proxy.socks");
            var port = Int("network.proxy.http_port") ?? Int("network.proxy.ssl_port") ?? Int("network.proxy.socks_port");
            proxy = host is null ? null : port is { } prt ? $"{host}:{prt.ToString(CultureInfo.InvariantCulture)}" : host;
        }
        else if (mode == 2)
        {
            proxy = Str("network.proxy.autoconfig_url");
        }

        // ProxyType is set only when mode 1 or 2 produced a target. A pinned mode with blank
        // settings therefore reports neither field, and other modes clear both.
        return new BrowserStartupPrefs(
            "Mozilla Firefox",
            profile,
            engine,
            search,
            homes.FirstOrDefault(),
            homes.Count > 1 ? homes : [],
            ProxyType: mode is 1 or 2 && proxy is not null ? mode : null,
            ProxyTarget: mode is 1 or 2 ? proxy : null);
    }

    /// <summary>
    /// Reads the <c>user_pref("name", value);</c> lines of a Firefox prefs file.
    /// String, integer and boolean values are kept; anything else is skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> FirefoxPrefs(string text)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Splitting on '\n' is enough for CRLF text because Trim removes the trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("user_pref(", StringComparison.Ordinal)) continue;
            var i = "user_pref(".Length;
            var name = ReadJsString(line, ref i);
            if (name is null) continue;
            while (i < line.Length && (line[i] == ' ' || line[i] == ',')) i++;
            if (i >= line.Length) continue;
            if (line[i] == '"')
            {
                var s = ReadJsString(line, ref i);
                if (s is not null) map[name!] = s;
                continue;
            }
            // number, true, false, or truncated
            var end = line.IndexOf(')', i);
            if (end < 0) continue;
            var raw2 = line[i..end].Trim();
            if (raw2 == "true") map[name!] = true;
            else if (raw2 == "false") map[name!] = false;
            else if (int.TryParse(raw2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                map[name!] = n;
        }
        return map;
    }

    /// <summary>
    /// Reads a quoted literal at i and leaves i just past the closing quote, so the caller
    /// continues from there. Returns null when i is not on a quote or the line ends first.
    /// </summary>
    private static string? ReadJsString(string line, ref int i)
    {
        if (i >= line.Length || line[i] != '"') return null;
        var b = new StringBuilder();
        i++;
        while (i < line.Length)
        {
            var c = line[i++];
            if (c == '"') return b.ToString();
            if (c == '\\' && i < line.Length)
            {
                var e = line[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'u' when i + 4 <= line.Length
                                 && int.TryParse(line.AsSpan(i, 4), NumberStyles.HexNumber,
                                     CultureInfo.InvariantCulture, out var u):
                        b.Append((char)u); i += 4; break;
                    default: b.Append(e); break;
                }
            }
            else b.Append(c);
        }
        return null;
    }

    private static JsonDocument? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    private static JsonElement? Get(JsonElement? root, params string[] path)
    {
        if (root is not { } current) return null;
        foreach (var name in path)
        {
            if (current.ValueKind != JsonValueKind.Object
                || !current.TryGetProperty(name, out var next))
                return null;
            current = next;
        }
        return current;
    }

    /// <summary>
    /// A non-blank string value, trimmed.
    /// </summary>
    private static string? Str(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.String } s && s.GetString() is { } v && v.Trim().Length > 0
            ? v.Trim()
            : null;
}
