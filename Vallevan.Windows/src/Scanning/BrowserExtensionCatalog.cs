/*
 * Takes an inventory of installed browser extensions for each browser profile. Browsers builds a
 * fixed table of six browser definitions from the known-folder paths. Callers then list profiles
 * with ChromiumProfiles or FirefoxProfiles and read each profile with ChromiumExtensions or
 * FirefoxExtensions. For Chromium, the highest version folder under each extension ID folder
 * supplies manifest.json, whose name may be localized through _locales, and the enabled flag comes
 * from Secure Preferences or Preferences. For Firefox, extensions.json is parsed and only
 * extensions installed in the profile are kept. All file access goes through the
 * ExtensionFileSystem argument, and JSON that fails to parse is caught and gives null or empty
 * results.
 */
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// Tarayıcı eklentilerini envanterler: Chromium ailesi (Chrome, Edge, Brave, Vivaldi, Opera)
/// <c>Extensions\&lt;id&gt;\&lt;sürüm&gt;\manifest.json</c> + <c>Secure Preferences</c>, Firefox
/// <c>extensions.json</c>.
/// </summary>
public static class BrowserExtensionCatalog
{
    /// <summary>
    /// Expression-bodied, so L.T runs on every read instead of the value being cached.
    /// </summary>
    public static string Group => L.T("Tarayıcı eklentileri");

    /// <summary>Tarayıcı kataloğu (Windows yolları <paramref name="f"/>'ten çözülür).</summary>
    public static IReadOnlyList<BrowserDefinition> Browsers(KnownFolders f)
    {
        string local = f.LocalAppData;
        string roaming = f.RoamingAppData;
        string pf = f.ProgramFiles;
        string pf86 = f.ProgramFilesX86;
        // Callers see the browsers in this order. Only the Firefox entry passes true for Firefox;
        // the others keep the default false. Opera's user data comes from Roaming, while the other
        // Chromium browsers use Local.
        return
        [
            new BrowserDefinition("Google Chrome", "chrome", Path.Combine(local, "Google", "Chrome", "User Data"),
                new[] { "chrome" }, "chrome.exe",
                new[] { Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe"),
                        Path.Combine(pf86, "Google", "Chrome", "Application", "chrome.exe"),
                        Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe") },
                "chrome://extensions"),
            new BrowserDefinition("Microsoft Edge", "edge", Path.Combine(local, "Microsoft", "Edge", "User Data"),
                new[] { "msedge" }, "msedge.exe",
                new[] { Path.Combine(pf86, "Microsoft", "Edge", "Application", "msedge.exe"),
                        Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe") },
                "edge://extensions"),
            new BrowserDefinition("Brave", "brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
                new[] { "brave" }, "brave.exe",
                new[] { Path.Combine(pf, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
                        Path.Combine(pf86, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
                        Path.Combine(local, "BraveSoftware", "Brave-Browser", "Application", "brave.exe") },
                "brave://extensions"),
            new BrowserDefinition("Vivaldi", "vivaldi", Path.Combine(local, "Vivaldi", "User Data"),
                new[] { "vivaldi" }, "vivaldi.exe",
                new[] { Path.Combine(local, "Vivaldi", "Application", "vivaldi.exe"),
                        Path.Combine(pf, "Vivaldi", "Application", "vivaldi.exe") },
                "vivaldi://extensions"),
            new BrowserDefinition("Opera", "opera", Path.Combine(roaming, "Opera Software", "Opera Stable"),
                new[] { "opera" }, "opera.exe",
                new[] { Path.Combine(local, "Programs", "Opera", "opera.exe"),
                        Path.Combine(local, "Programs", "Opera", "launcher.exe"),
                        Path.Combine(pf, "Opera", "opera.exe"),
                        Path.Combine(pf, "Opera", "launcher.exe") },
                "opera://extensions"),
            new BrowserDefinition("Mozilla Firefox", "firefox", Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"),
                new[] { "firefox" }, "firefox.exe",
                new[] { Path.Combine(pf, "Mozilla Firefox", "firefox.exe"),
                        Path.Combine(pf86, "Mozilla Firefox", "firefox.exe"),
                        Path.Combine(local, "Mozilla Firefox", "firefox.exe") }, "about:addons", true),
        ];
    }

    /// <summary>Chromium <c>User Data</c> dizinindeki profiller (kendisi Preferences'lıysa dizinin kendisi).</summary>
    public static IReadOnlyList<string> ChromiumProfiles(string userDataDir, ExtensionFileSystem fs)
    {
        // When the given directory itself holds Preferences, it is treated as the only profile and
        // its subfolders are not scanned.
        if (fs.FileExists(WinPath.Combine(userDataDir, "Preferences")))
        {
            return [userDataDir];
        }
        // Otherwise each immediate subfolder that holds a Preferences file counts as a profile,
        // such as "Default" or "Profile 1". Folders without that file are skipped.
        return [.. fs.ListDirectories(userDataDir).Where(d => fs.FileExists(WinPath.Combine(d, "Preferences")))];
    }

    /// <summary>Bir Chromium profilindeki eklentiler (genel + yerel kopyadaki <c>_locales</c> katalogları).</summary>
    public static IReadOnlyList<BrowserExtension> ChromiumExtensions(BrowserDefinition browser, string profileDir, ExtensionFileSystem fs)
    {
        List<BrowserExtension> installed = [];
        string extRoot = WinPath.Combine(profileDir, "Extensions");
        // Preferences is read only when ReadText returns null for Secure Preferences. A Secure
        // Preferences file that exists but has no extension settings does not fall back to
        // Preferences.
        IReadOnlyDictionary<string, bool> states = ChromiumExtensionStates(fs.ReadText(WinPath.Combine(profileDir, "Secure Preferences"))
            ?? fs.ReadText(WinPath.Combine(profileDir, "Preferences")));
        // The profile name is the folder's last segment, for example "Default".
        string profileName = WinPath.FileName(profileDir);
        foreach (string idDir in fs.ListDirectories(extRoot))
        {
            string id = WinPath.FileName(idDir);
            // Folders whose names are not valid extension IDs, such as "Temp", are ignored.
            if (!IsExtensionId(id))
            {
                continue;
            }
            // The newest version folder is picked by numeric parts. For example, "10.0.1_0" beats
            // "9.5.0_0", even though a plain string order would put "9.5.0_0" first.
            string? versionDir = fs.ListDirectories(idDir).OrderByDescending(d => WinPath.FileName(d), VersionDirComparer.Instance).FirstOrDefault();
            if (versionDir == null)
            {
                continue;
            }
            string? manifestText = fs.ReadText(WinPath.Combine(versionDir, "manifest.json"));
            if (manifestText == null)
            {
                continue; // Chrome'da manifest yoksa eklenti yoktur.
            }
            // A manifest that cannot be parsed still produces an entry; the name then falls back
            // to the ID and the version to the folder name.
            ChromiumManifest manifest = ParseManifest(manifestText) ?? new ChromiumManifest(null, null, null);
            // With no manifest version, the folder name is used as it stands, for example
            // "1.2.3_0".
            string ver = manifest.Version ?? WinPath.FileName(versionDir);
            string name = ResolveMessage(manifest.Name ?? id, versionDir, manifest.DefaultLocale, fs);
            // An extension with no state entry counts as enabled. Only a recorded state other than
            // 1 disables it.
            bool enabled = !states.TryGetValue(id, out bool state) || state;
            // SourceDir is the ID folder, not the version folder inside it.
            installed.Add(new BrowserExtension(browser.Name, profileName, name, id, ver, idDir, enabled, false));
        }
        // Sorted by display name, ignoring case, using the current culture's rules.
        return [.. installed.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>32 karakterlik, yalnızca 'a'..'p' harflerinden oluşan Chromium eklenti kimliği mi.</summary>
    public static bool IsExtensionId(string s) => s.Length == 32 && s.All(c => c >= 'a' && c <= 'p');

    /// <summary>Chromium <c>manifest.json</c>'dan rapor edilen alanlar; JSON değilse null.</summary>
    public static ChromiumManifest? ParseManifest(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            JsonElement root = doc.RootElement;
            // A root that is valid JSON but not an object, such as an array, gives null just like
            // malformed text.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A field that is missing or not a string becomes null in the record.
            return new ChromiumManifest(Text(root, "name"), Text(root, "version"), Text(root, "default_locale"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary><c>__MSG_key__</c> ada çevirisini sürüm dizinindeki <c>_locales</c>'tan çözer.</summary>
    public static string ResolveMessage(string raw, string versionDir, string? defaultLocale, ExtensionFileSystem fs)
    {
        // Only the full __MSG_key__ form is resolved. The length test rejects "__MSG__" and
        // "__MSG___", whose prefix and suffix overlap or leave an empty key.
        if (!raw.StartsWith("__MSG_", StringComparison.Ordinal) || !raw.EndsWith("__", StringComparison.Ordinal) || raw.Length <= 8)
        {
            return raw;
        }
        // For example, "__MSG_appName__" gives the key "appName".
        string key = raw[6..^2];
        // Locales are tried in this order: the UI language, then the manifest's default_locale,
        // then en, en_US and en_GB. Empty entries are dropped and duplicates are removed ignoring
        // case, so with an English UI and default_locale "EN", "en" is read only once.
        string uiLocale = L.IsEnglish ? "en" : "tr";
        foreach (string? locale in new[] { uiLocale, defaultLocale, "en", "en_US", "en_GB" }
            .Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Reads versionDir\_locales\<locale>\messages.json; a missing file moves on to the
            // next locale.
            string? text = fs.ReadText(WinPath.Combine(WinPath.Combine(WinPath.Combine(versionDir, "_locales"), locale!), "messages.json"));
            if (text == null)
            {
                continue;
            }
            string? resolved = MessageFromJson(text, key);
            // A message that is empty after trimming does not count, and the next locale is tried.
            if (!string.IsNullOrEmpty(resolved))
            {
                return resolved!;
            }
        }
        // If no locale resolves the key, the raw placeholder is returned unchanged as the display
        // name.
        return raw;
    }

    /// <summary>Bir <c>messages.json</c>'da anahtarın <c>message</c> alanı (büyük/küçük harf duyarsız).</summary>
    public static string? MessageFromJson(string json, string key)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                // The key is matched ignoring case, and the first match whose message is a string
                // wins. A match with the wrong shape is passed over and the search goes on.
                if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Object
                    && p.Value.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String)
                {
                    return m.GetString()?.Trim();
                }
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Preferences'tan eklenti ID → etkin (<c>state == 1</c>) haritası.</summary>
    public static IReadOnlyDictionary<string, bool> ChromiumExtensionStates(string? preferencesJson)
    {
        // Ordinal keys are enough because valid IDs are always lowercase a–p.
        Dictionary<string, bool> states = new(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(preferencesJson))
        {
            return states;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(preferencesJson);
            // Reads extensions.settings.<id>.state; any other shape gives an empty map.
            if (!doc.RootElement.TryGetProperty("extensions", out JsonElement ext) || ext.ValueKind != JsonValueKind.Object
                || !ext.TryGetProperty("settings", out JsonElement settings) || settings.ValueKind != JsonValueKind.Object)
            {
                return states;
            }
            foreach (JsonProperty p in settings.EnumerateObject())
            {
                if (IsExtensionId(p.Name) && p.Value.ValueKind == JsonValueKind.Object
                    && p.Value.TryGetProperty("state", out JsonElement state) && state.ValueKind == JsonValueKind.Number)
                {
                    // Only a state of 1 means enabled; 0 or any other integer is stored as
                    // disabled.
                    states[p.Name] = state.GetInt32() == 1;
                }
            }
        }
        catch (JsonException)
        {
        }
        // After a parse failure the map is empty, so ChromiumExtensions reports every extension of
        // that profile as enabled.
        return states;
    }

    /// <summary>Firefox profil dizinleri.</summary>
    public static IReadOnlyList<string> FirefoxProfiles(string profilesRoot, ExtensionFileSystem fs) =>
        [.. fs.ListDirectories(profilesRoot).Where(d => fs.FileExists(WinPath.Combine(d, "extensions.json")))];

    /// <summary>Bir Firefox profilindeki addon'lar.</summary>
    public static IReadOnlyList<BrowserExtension> FirefoxExtensions(string profileDir, ExtensionFileSystem fs)
    {
        string? text = fs.ReadText(WinPath.Combine(profileDir, "extensions.json"));
        // A missing extensions.json gives an empty list. The profile folder's last segment becomes
        // the profile name.
        return text == null ? Array.Empty<BrowserExtension>() : ParseFirefox(text, WinPath.FileName(profileDir));
    }

    /// <summary><c>extensions.json</c>'dan addon'lar (tema/sistem eklentileri hariç).</summary>
    public static IReadOnlyList<BrowserExtension> ParseFirefox(string json, string profileName)
    {
        List<BrowserExtension> addons = [];
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // If there is no addons array, the result is an empty list.
            if (!doc.RootElement.TryGetProperty("addons", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            {
                return addons;
            }
            foreach (JsonElement addon in list.EnumerateArray())
            {
                // Only entries with type "extension" and location "app-profile" are kept; themes
                // and add-ons from other locations are skipped.
                if (addon.ValueKind != JsonValueKind.Object || Text(addon, "type") != "extension" || Text(addon, "location") != "app-profile")
                {
                    continue;
                }
                string id = Text(addon, "id") ?? "";
                // The display name comes from defaultLocale.name when it is not blank, and
                // otherwise from the id.
                string? loc = addon.TryGetProperty("defaultLocale", out JsonElement dl) && dl.ValueKind == JsonValueKind.Object ? Text(dl, "name") : null;
                string path = Text(addon, "path") ?? "";
                // An entry is dropped only when both id and path are empty; one of them is enough
                // to keep it.
                if (id.Length == 0 && path.Length == 0)
                {
                    continue;
                }
                // Only a JSON true in userDisabled disables an add-on; a missing, false or
                // non-boolean value leaves it enabled.
                bool disabled = addon.TryGetProperty("userDisabled", out JsonElement ud) && ud.ValueKind == JsonValueKind.True;
                // The browser name is fixed here rather than taken from a definition, and
                // SourceDir is the add-on's recorded path.
                addons.Add(new BrowserExtension("Mozilla Firefox", profileName, string.IsNullOrWhiteSpace(loc) ? id : loc,
                    id, Text(addon, "version") ?? "", path, !disabled, true));
            }
        }
        catch (JsonException)
        {
        }
        return [.. addons.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Gives null for a missing or non-string value; a version stored as the number 1, for example,
    /// reads as null. The element must be an object, which each caller checks first.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Sayısal parçalara göre sıralayan dizin adı karşılaştırıcısı.</summary>
    public sealed class VersionDirComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly VersionDirComparer Instance = new();

        /// <summary>
        /// Compares part by part, and a missing part counts as 0. For example, "1.10" sorts after
        /// "1.9" because 10 &gt; 9.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            List<long> a = Parts(x);
            List<long> b = Parts(y);
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                long va = i < a.Count ? a[i] : 0;
                long vb = i < b.Count ? b[i] : 0;
                if (va != vb)
                {
                    return va.CompareTo(vb);
                }
            }
            // When the numbers tie, an ordinal comparison decides. So "1.0" and "1.0.0" are never
            // equal, and the shorter one sorts first.
            return string.CompareOrdinal(x, y);
        }

        private static List<long> Parts(string? s)
        {
            List<long> parts = [];
            if (string.IsNullOrEmpty(s))
            {
                return parts;
            }
            // Splits on dots, underscores and hyphens. For example, "2.1.0_0" becomes [2, 1, 0,
            // 0].
            foreach (string p in s.Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries))
            {
                // A non-numeric part such as "beta", or one that overflows long, counts as 0.
                parts.Add(long.TryParse(p, out long n) ? n : 0);
            }
            return parts;
        }
    }
}
