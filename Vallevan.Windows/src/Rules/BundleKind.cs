namespace Vallevan.Windows.Rules;

// What a grouping of hijackers is.
public enum BundleKind
{
    /// <summary>
    /// Kinds of bundled unwanted software.
    /// </summary>
    Toolbar,
    BrowserHijacker,
    Optimizer,
    Offer,
}
