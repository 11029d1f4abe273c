namespace Vallevan.Core.Privacy;

/// <summary>A cookie DB that was found on disk.</summary>
/// <param name="Browser">Display name — "Google Chrome", "Firefox".</param>
/// <param name="Profile">"Default", "Profile 3", or the Firefox profile's own name.</param>
/// <param name="Processes">Processes that hold this database open.</param>
public sealed record CookieDatabase(
    string Browser,
    string Profile,
    string Path,
    CookieDbKind Kind,
    IReadOnlyList<string> Processes)
{
    /// <summary>The canonical key in <see cref="CookieBrowsers"/>.</summary>
    public string BrowserKey => CookieBrowsers.KeyOf(Browser);

    /// <summary>"Chrome" for the default profile, "Chrome · Profile 3" otherwise.</summary>
    public string Label =>
        Profile is "" or "Default" ? Browser : $"{Browser} · {Profile}";
}
