namespace Vallevan.Core.Privacy;

/// <summary>
/// A cookie keep rule. <see cref="Browser"/> ties it to one browser, while an
/// empty Browser means "any browser".
/// </summary>
public sealed class CookieKeepEntry
{
    public string Domain { get; set; } = "";

    /// <summary>Canonical <see cref="CookieBrowsers"/> key; empty = any browser.</summary>
    public string? Browser { get; set; }

    /// <summary>
    /// Both members are strings, so the copy can be edited without touching the original.
    /// </summary>
    public CookieKeepEntry Copy() => new() { Domain = Domain, Browser = Browser };

    /// <summary>
    /// An empty or null Browser shows the bare domain; otherwise the display name is appended, e.g.
    /// "foo.com (Firefox)".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Browser) ? Domain : $"{Domain} ({CookieBrowsers.DisplayName(Browser)})";
}
