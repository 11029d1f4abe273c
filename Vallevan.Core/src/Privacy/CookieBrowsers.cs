namespace Vallevan.Core.Privacy;

/// <summary>Which browsers ship a cookie store, and what to call them.</summary>
public static class CookieBrowsers
{
    /// <summary>
    /// Order the UI lists them in.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "chrome", "chromium", "edge", "brave", "vivaldi", "opera", "opera-gx", "firefox",
    ];

    /// <summary>Collapse an asset / executable name to its canonical key.</summary>
    public static string KeyOf(string browserName)
    {
        var b = browserName.Trim().ToLowerInvariant();
        // Must run before the "opera" test, since "opera gx" also contains "opera".
        if (b.Contains("opera gx")) return "opera-gx";
        if (b.Contains("chromium")) return "chromium";
        if (b.Contains("chrome")) return "chrome";
        if (b.Contains("edge")) return "edge";
        if (b.Contains("brave")) return "brave";
        if (b.Contains("vivaldi")) return "vivaldi";
        if (b.Contains("opera")) return "opera";
        if (b.Contains("firefox")) return "firefox";
        // Unknown names become their own key, e.g. "Arc Browser" → "arc-browser", and DisplayName
        // returns such a key unchanged.
        return b.Replace(' ', '-');
    }

    public static string DisplayName(string key) => key switch
    {
        "chrome" => "Google Chrome",
        "chromium" => "Chromium",
        "edge" => "Microsoft Edge",
        "brave" => "Brave",
        "vivaldi" => "Vivaldi",
        "opera" => "Opera",
        "opera-gx" => "Opera GX",
        "firefox" => "Firefox",
        _ => key,
    };
}
