using Vallevan.Core.Localization;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Silinecek bir kayıt defteri öğesi: <see cref="ValueName"/> <c>null</c> ise <see cref="Key"/>
/// alt ağacının tamamı silinir,
/// aksi hâlde yalnızca değer silinir (<c>""</c> = varsayılan değer).
/// </summary>
public sealed record RegistryDeletion(RegistryRoot Root, string Key, string? ValueName)
{
    /// <summary>Değer yerine alt ağaç silinsin mi?</summary>
    public bool IsKey => ValueName is null;

    /// <inheritdoc />
    public override string ToString() => IsKey
        ? RegistryRootNames.Display(Root, Key)
        : RegistryRootNames.Display(Root, Key) + " → " + (ValueName!.Length == 0 ? L.T("(varsayılan)") : ValueName);
}
