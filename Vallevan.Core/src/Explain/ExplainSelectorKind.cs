namespace Vallevan.Core.Explain;

/// <summary>
/// Bir açıklama anahtarındaki seçici türleri: tam eşleşme, modülün tümü (<c>*</c>),
/// grup (<c>@grup</c>), sonek (<c>*sonek</c>) ve önek (<c>önek*</c>).
/// </summary>
public enum ExplainSelectorKind
{
    /// <summary>
    /// Exact is the first member and thus the default value of the enum.
    /// </summary>
    Exact,
    Module,
    Group,
    Suffix,
    Prefix,
}
