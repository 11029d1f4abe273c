/*
 * Describes where the local messaging host must be announced to browsers, and reads the
 * extension's last recorded connection. ExtensionConnection.Read turns a state file holding a
 * "zaman" timestamp and an optional "kaynak" origin into a record whose Family comes from the
 * origin prefix. BrowserRegistrationPlan is built by ForLinux or ForWindows as a plain list of
 * targets: manifest file paths with the folders that show a browser is installed, plus, on
 * Windows, registry keys pointing at those manifests. Nothing here writes files or keys; the plan
 * only carries paths, the host path and browser names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vallevan.Core.Settings;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Eklentinin son bağlantısı: ne zaman ve hangi kaynaktan geldiği.
/// Durum dosyasından okunur.
/// </summary>
public sealed record ExtensionConnection(DateTimeOffset Time, string? Origin)
{
    /// <summary>Kaynak tanınmıyorsa tarayıcı ailesi bilinmez.</summary>
    public BrowserFamily? Family => Origin switch
    {
        null => null,
        _ when Origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) => BrowserFamily.Chromium,
        _ when Origin.StartsWith("firefox:", StringComparison.OrdinalIgnoreCase) => BrowserFamily.Firefox,
        _ => null,
    };

    /// <summary>
    /// Returns null when StateFile.Read yields null or when the JSON has no parseable "zaman"
    /// string.
    /// </summary>
    public static ExtensionConnection? Read(string path)
    {
        try
        {
            var raw = StateFile.Read(path);
            if (raw is null)
            {
                return null;
            }
            // Parse throws JsonException on invalid text, which the filter below turns into null;
            // the document is disposed on exit, so only the parsed values leave this method.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // The timestamp is mandatory: a non-object root, a missing "zaman", a non-string value
            // or text DateTimeOffset cannot parse all give null. Invariant culture keeps the
            // accepted format independent of the machine's locale.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("zaman", out var when)
                || when.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(when.GetString(),
                                            CultureInfo.InvariantCulture,
                                            DateTimeStyles.RoundtripKind,
                                            out var parsed))
            {
                return null;
            }
            // "kaynak" is optional: if it is absent or not a string, Origin is null and Family is
            // then null too.
            return new ExtensionConnection(
                parsed,
                root.TryGetProperty("kaynak", out var origin) && origin.ValueKind == JsonValueKind.String
                    ? origin.GetString()
                    : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are turned into null; the filter lets any other
            // exception reach the caller.
            return null;
        }
    }
}

/// <summary>
/// Bir tarayıcı ailesi için yazılacak manifest dosyası ve tarayıcının
/// kurulu olduğunu gösteren klasörler.
/// </summary>
public sealed record ManifestFileTarget(
    string Id,
    IReadOnlyList<string> Browsers,
    BrowserFamily Family,
    string Path,
    IReadOnlyList<string> PresenceDirectories);

/// <summary>
/// Bir tarayıcı ailesi için yazılacak kayıt anahtarı ve gösterdiği manifest.
/// </summary>
public sealed record RegistryKeyTarget(
    string Id,
    IReadOnlyList<string> Browsers,
    BrowserFamily Family,
    string Key,
    string ManifestPath);

/// <summary>
/// Yerel mesajlaşma sunucusunu tarayıcılara tanıtmak için yazılacak
/// manifest dosyaları ve kayıt anahtarları.
/// </summary>
public sealed class BrowserRegistrationPlan
{
    /// <summary>
    /// Chromium manifests on both platforms and both Linux Firefox manifests use this name; the
    /// Windows Firefox manifest needs its own name because it sits in the same directory as the
    /// shared Chromium manifest.
    /// </summary>
    public const string ManifestFileName = "com.evvozo.vallevan.json";
    public const string WindowsFirefoxManifestFileName = "com.evvozo.vallevan.firefox.json";
    public const string EvvozoBrowserConfigFolder = "Evvozo Tarayıcı";
    public const string EvvozoBrowserName = "Evvozo Tarayıcı";

    /// <summary>
    /// ForWindows sets this true and supplies registry keys; ForLinux sets it false with an empty
    /// key list.
    /// </summary>
    public bool IsWindows { get; }
    /// <summary>
    /// Stored exactly as passed to the factory; nothing here checks that the path exists.
    /// </summary>
    public string HostPath { get; }
    public IReadOnlyList<ManifestFileTarget> Files { get; }
    /// <summary>
    /// In the plans built here, each key's ManifestPath equals the Path of an entry in Files, so
    /// every key points at a manifest the plan also lists.
    /// </summary>
    public IReadOnlyList<RegistryKeyTarget> Keys { get; }

    /// <summary>
    /// Recomputed on each read: names from Files come first, then names from Keys, and duplicates
    /// are dropped while first-seen order is kept. On Linux "Firefox" appears in two file targets
    /// but is listed once; on Windows "Chromium" enters only through the chrome key.
    /// </summary>
    public IReadOnlyList<string> Browsers
    {
        get
        {
            var all = new List<string>();
            all.AddRange(Files.SelectMany(f => f.Browsers).Concat(Keys.SelectMany(k => k.Browsers)).Distinct());
            return all.AsReadOnly();
        }
    }

    /// <summary>
    /// Lists are stored as given, with no validation.
    /// </summary>
    public BrowserRegistrationPlan(bool isWindows, string hostPath,
        IReadOnlyList<ManifestFileTarget> files, IReadOnlyList<RegistryKeyTarget> keys)
    {
        IsWindows = isWindows;
        HostPath = hostPath;
        Files = files;
        Keys = keys;
    }

    /// <summary>
    /// Linux'ta Chromium tabanlı her tarayıcı kendi yapılandırma klasöründeki
    /// `NativeMessagingHosts` alt klasörünü arar; Firefox hem `~/.mozilla`
    /// hem de XDG yolunu okuyabilir.
    /// </summary>
    public static BrowserRegistrationPlan ForLinux(string home, string? xdgConfigHome, string hostPath)
    {
        // A null, empty or whitespace xdgConfigHome falls back to home/.config; for example, home
        // "/home/a" with no XDG value gives "/home/a/.config".
        var config = string.IsNullOrWhiteSpace(xdgConfigHome)
            ? Path.Combine(home, ".config")
            : xdgConfigHome;
        // This Firefox location is always under home, while the second Firefox target follows
        // config.
        var mozilla = Path.Combine(home, ".mozilla");

        // One target per Chromium browser; for Brave the two folder segments give the manifest
        // "/home/a/.config/BraveSoftware/Brave-Browser/NativeMessagingHosts/com.evvozo.vallevan.json"
        // and the presence directory "/home/a/.config/BraveSoftware/Brave-Browser". Firefox gets
        // two targets: one under ~/.mozilla, detected through ~/.mozilla, ~/snap/firefox or
        // ~/.var/app/org.mozilla.firefox, and one under config/mozilla.
        return new BrowserRegistrationPlan(
            isWindows: false,
            hostPath: hostPath,
            files: new[]
            {
                Chromium("chrome", "Google Chrome", new[] { "google-chrome" }, config),
                Chromium("chrome-beta", "Google Chrome Beta", new[] { "google-chrome-beta" }, config),
                Chromium("chrome-dev", "Google Chrome Dev", new[] { "google-chrome-unstable" }, config),
                Chromium("chromium", "Chromium", new[] { "chromium" }, config),
                Chromium("brave", "Brave", new[] { "BraveSoftware", "Brave-Browser" }, config),
                Chromium("edge", "Microsoft Edge", new[] { "microsoft-edge" }, config),
                Chromium("vivaldi", "Vivaldi", new[] { "vivaldi" }, config),
                Chromium("opera", "Opera", new[] { "opera" }, config),
                Chromium("evvozo", "Evvozo Tarayıcı", new[] { "Evvozo Tarayıcı" }, config),
                new(
                    "firefox",
                    new[] { "Firefox" },
                    BrowserFamily.Firefox,
                    Path.Combine(mozilla, "native-messaging-hosts", ManifestFileName),
                    new[] { mozilla, Path.Combine(home, "snap", "firefox"), Path.Combine(home, ".var", "app", "org.mozilla.firefox") }),
                new(
                    "firefox-xdg",
                    new[] { "Firefox" },
                    BrowserFamily.Firefox,
                    Path.Combine(Path.Combine(config, "mozilla"), "native-messaging-hosts", ManifestFileName),
                    new[] { Path.Combine(config, "mozilla") }),
            },
            keys: Array.Empty<RegistryKeyTarget>());
    }

    /// <summary>
    /// Windows'ta Chromium ailesi tek manifest dosyasını paylaşır; Chrome,
    /// Edge ve Firefox için ayrı kayıt anahtarları yazılır.
    /// </summary>
    public static BrowserRegistrationPlan ForWindows(string configDir, string hostPath)
    {
        // The paths are joined with a literal backslash instead of Path.Combine, so they are
        // Windows-style even when the plan is built on another OS; for example, configDir
        // "C:\cfg\" gives "C:\cfg\tarayici\com.evvozo.vallevan.json".
        var manifestDir = WindowsManifestDirectory(configDir);
        var chromiumManifest = manifestDir + "\\" + ManifestFileName;
        var firefoxManifest = manifestDir + "\\" + WindowsFirefoxManifestFileName;

        // Windows targets have no presence directories. The chrome and edge keys both point at the
        // single Chromium manifest, and the Firefox key points at its own manifest in the same
        // folder.
        return new BrowserRegistrationPlan(
            isWindows: true,
            hostPath: hostPath,
            files: new[]
            {
                new ManifestFileTarget(
                    "chromium",
                    new[] { "Google Chrome", "Microsoft Edge", "Brave", "Vivaldi", "Opera", "Evvozo Tarayıcı" },
                    BrowserFamily.Chromium,
                    chromiumManifest,
                    Array.Empty<string>()),
                new ManifestFileTarget(
                    "firefox",
                    new[] { "Firefox" },
                    BrowserFamily.Firefox,
                    firefoxManifest,
                    Array.Empty<string>()),
            },
            keys: new[]
            {
                new RegistryKeyTarget(
                    "chrome",
                    new[] { "Google Chrome", "Chromium", "Brave", "Vivaldi", "Opera", "Evvozo Tarayıcı" },
                    BrowserFamily.Chromium,
                    @"Software\Google\Chrome\NativeMessagingHosts\com.evvozo.vallevan",
                    chromiumManifest),
                new RegistryKeyTarget(
                    "edge",
                    new[] { "Microsoft Edge" },
                    BrowserFamily.Chromium,
                    @"Software\Microsoft\Edge\NativeMessagingHosts\com.evvozo.vallevan",
                    chromiumManifest),
                new RegistryKeyTarget(
                    "firefox",
                    new[] { "Firefox" },
                    BrowserFamily.Firefox,
                    @"Software\Mozilla\NativeMessagingHosts\com.evvozo.vallevan",
                    firefoxManifest),
            });
    }

    /// <summary>
    /// Kök klasörün sonundaki ayraçlar atılır ve tek ayraçla `tarayici`
    /// alt klasörü eklenir.
    /// </summary>
    public static string WindowsManifestDirectory(string configDir)
        => configDir.TrimEnd('\\', '/') + "\\tarayici";

    /// <summary>
    /// Builds one Linux Chromium target. folder may hold several segments, which are joined under
    /// config to form the browser's configuration folder; that folder is both the presence
    /// directory and the parent of NativeMessagingHosts.
    /// </summary>
    private static ManifestFileTarget Chromium(string id, string name, string[] folder, string config)
    {
        // Putting config first lets one Path.Combine call join any number of folder segments.
        var segments = new[] { config }.Concat(folder).ToArray();
        var home = Path.Combine(segments);

        return new ManifestFileTarget(
            id,
            new[] { name },
            BrowserFamily.Chromium,
            Path.Combine(Path.Combine(home, "NativeMessagingHosts"), ManifestFileName),
            new[] { home });
    }
}
