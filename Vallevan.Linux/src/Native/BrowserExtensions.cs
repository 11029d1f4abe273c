using System.Text.Json;

namespace Vallevan.Linux.Native;

/// <summary>
/// Reads browser extensions straight from the browser profile's *own* metadata — no guessing,
/// no image inference. The list then comes out identical to what the browser itself shows.
///
///   Chromium family (Chrome, Edge, Brave, Opera, Vivaldi):
///     &lt;profile&gt;/Extensions/&lt;id&gt;/&lt;version&gt;/manifest.json
///   Firefox (incl. Snap/Flatpak): &lt;profiles_dir&gt;/&lt;profile&gt;/extensions.json
///       addons.[].type == "extension" and .location == "app-profile"
///       ( "app-system-*" are built-in features like Default-theme and screenshots )
/// </summary>
public static class BrowserExtensions
{
    /// <summary>
    /// Yields one entry per extension id folder under the profile's Extensions directory; a profile
    /// without that directory yields nothing.
    /// </summary>
    public static IEnumerable<BrowserExtension> Chromium(string browserName, string profileDir)
    {
        string extRoot = Path.Combine(profileDir, "Extensions");
        if (!Directory.Exists(extRoot)) yield break;

        foreach (var idDir in Directory.EnumerateDirectories(extRoot))
        {
            string id = Path.GetFileName(idDir);
            // Folder names that are not exactly 32 characters are skipped, so stray files or temp
            // folders never become entries.
            if (id.Length != 32) continue; // real IDs are always 32 chars
            // Old versions may still be sitting in their own folders; the newest one wins
            string? versionDir = null;
            try
            {
                // Ordinal descending sort picks the lexically largest version name, so "10.0"
                // sorts below "9.0"; an id folder with no subfolders gives null and is skipped.
                versionDir = Directory.EnumerateDirectories(idDir).OrderByDescending(d => d, StringComparer.Ordinal).FirstOrDefault();
            }
            catch { /* locked / gone */ }
            if (versionDir is null) continue;

            string manifestPath = Path.Combine(versionDir, "manifest.json");
            if (!File.Exists(manifestPath)) continue;

            string name = id;
            // Falls back to the folder name when the manifest has no version field.
            string version = Path.GetFileName(versionDir);
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                var root = doc.RootElement;
                if (root.TryGetProperty("version", out var v)) version = v.GetString() ?? version;

                if (root.TryGetProperty("name", out var n))
                {
                    string raw = n.GetString() ?? id;
                    // A name like "__MSG_appName__" is resolved against _locales; a missing
                    // default_locale just drops out of the search order.
                    name = ResolveMessage(raw, versionDir,
                        root.TryGetProperty("default_locale", out var dl) ? dl.GetString() : null);
                }
            }
            catch (Exception)
            {
                // corrupt manifest is not "the extension is gone" — the folder is there, keep it with the id as fallback
            }

            // Chromium entries are always reported enabled, since the manifest holds no enabled
            // state.
            yield return new BrowserExtension(browserName, name, id, version, idDir, Enabled: true);
        }
    }

    /// <summary>"__MSG_extName__" → the text that lives in the extension's _locales folder.</summary>
    public static string ResolveMessage(string raw, string versionDir, string? defaultLocale)
    {
        // Only strings of the exact form "__MSG_<key>__" are resolved; anything else comes back
        // unchanged.
        if (!raw.StartsWith("__MSG_", StringComparison.Ordinal) || !raw.EndsWith("__", StringComparison.Ordinal)) return raw;
        // Strips the 6-char "__MSG_" prefix and the 2-char "__" suffix, e.g. "__MSG_extName__"
        // gives "extName".
        string key = raw[6..^2];

        // Nulls are dropped and duplicates removed, so a default_locale of "en" is not read twice.
        var locales = (Vallevan.Core.Localization.L.IsEnglish
                ? new[] { "en", "en_US", defaultLocale }
                : new[] { "tr", defaultLocale, "en", "en_US" })
            .Where(l => l is not null).Distinct();

        foreach (var locale in locales)
        {
            string msgPath = Path.Combine(versionDir, "_locales", locale!, "messages.json");
            if (!File.Exists(msgPath)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(msgPath));
                // Keys are case-insensitive in Chromium
                foreach (var msg in doc.RootElement.EnumerateObject())
                {
                    if (!string.Equals(msg.Name, key, StringComparison.OrdinalIgnoreCase)) continue;
                    // A matching key without a "message" field falls through to the next key, then
                    // the next locale.
                    if (msg.Value.TryGetProperty("message", out var text)) return text.GetString() ?? raw;
                }
            }
            catch (Exception)
            {
                /* try the next locale */
            }
        }
        // No locale held the key: the raw "__MSG_..__" string is shown instead.
        return raw;
    }

    public static IEnumerable<BrowserExtension> Firefox(string profileDir)
    {
        string path = Path.Combine(profileDir, "extensions.json");
        if (!File.Exists(path)) yield break;
        List<BrowserExtension> parsed = [];
        // Parsing is forced with ToList inside the try, because a lazy enumerator would throw only
        // later, outside this catch.
        try { parsed = ParseFirefox(File.ReadAllText(path)).ToList(); }
        catch (Exception) { /* returns nothing instead of a broken list */ }
        foreach (var e in parsed) yield return e;
    }

    public static IEnumerable<BrowserExtension> ParseFirefox(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("addons", out var addons)) yield break;

        foreach (var a in addons.EnumerateArray())
        {
            string type = a.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            if (type != "extension") continue;

            string location = a.TryGetProperty("location", out var l) ? l.GetString() ?? "" : "";
            if (location != "app-profile") continue; // app-system-* = Default-theme, screenshots and other built-ins

            string id = a.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            // Missing defaultLocale.name falls back to the add-on id.
            string name = a.TryGetProperty("defaultLocale", out var dl) && dl.TryGetProperty("name", out var dn)
                ? dn.GetString() ?? id
                : id;
            string version = a.TryGetProperty("version", out var vv) ? vv.GetString() ?? "" : "";
            string path = a.TryGetProperty("path", out var pp) ? pp.GetString() ?? "" : ""; // XPI path = folder key

            // Only a JSON true disables; a missing or non-boolean userDisabled counts as enabled.
            bool disabled = a.TryGetProperty("userDisabled", out var ud) && ud.ValueKind == JsonValueKind.True;
            yield return new BrowserExtension("Firefox", name, id, version, path, Enabled: !disabled);
        }
    }
}
