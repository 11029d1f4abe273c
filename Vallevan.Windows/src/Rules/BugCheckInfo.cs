namespace Vallevan.Windows.Rules;

/// <summary>
/// A bugcheck code together with what it means. The stored values are plain; the text
/// derived from them is computed on each read rather than stored at construction.
/// </summary>
public sealed record BugCheckInfo(uint Code, string Name, string Meaning, BugCheckArea Area)
{
    /// <summary>
    /// These are computed on every read from Code and Area, so they always follow the catalog's
    /// current formatting and advice.
    /// </summary>
    public string CodeText => BugCheckCatalog.Format(Code);
    public string Advice => BugCheckCatalog.AdviceFor(Area);
    public string Component => BugCheckCatalog.ComponentFor(Area);
}
