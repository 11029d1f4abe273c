using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// One registry leftover: its kind, where it lives, what it names and the
/// path that was checked to prove the leftover.
/// </summary>
public sealed record RegistryOrphan(
    RegistryOrphanKind Kind, RegistryRoot Root, string Key, string? ValueName,
    string Title, string Detail, string? MissingPath)
{
    /// <summary>
    /// A null value name deletes the whole key; otherwise only that value is deleted.
    /// </summary>
    public RegistryDeletion Deletion => new(Root, Key, ValueName);
    /// <summary>
    /// The "::" separator keeps a key's id apart from the ids of its values, so each entry stays
    /// unique.
    /// </summary>
    public string Id => RegistryRootNames.Short(Root) + "\\" + Key + (ValueName is null ? "" : "::" + ValueName);
    public string Location => RegistryRootNames.Display(Root, Key);

    public static string GroupName(RegistryOrphanKind kind) => kind switch
    {
        RegistryOrphanKind.UninstallEntry => L.T("Kaldırma girdileri"),
        RegistryOrphanKind.AppPath => L.T("Uygulama yolları (App Paths)"),
        RegistryOrphanKind.SharedDll => L.T("Paylaşılan DLL sayaçları"),
        RegistryOrphanKind.MuiCache => L.T("MUI önbelleği"),
        RegistryOrphanKind.Font => L.T("Yazı tipi kayıtları"),
        RegistryOrphanKind.StartupEntry => L.T("Başlangıç girdileri"),
        _ => kind.ToString()
    };
}
