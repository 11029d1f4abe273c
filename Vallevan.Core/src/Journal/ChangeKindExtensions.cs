using Vallevan.Core;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Journal;

/// <summary>
/// The display name each kind is filed under in the journal.
/// </summary>
public static class ChangeKindExtensions
{
    /// <summary>
    /// Any kind not listed, including values outside the enum, falls to the "Diğer" name rather
    /// than throwing; each Turkish string goes through L.T for localisation.
    /// </summary>
    public static string DisplayName(this ChangeKind kind) => kind switch
    {
        ChangeKind.Setting => L.T("Ayar"),
        ChangeKind.Files => L.T("Dosyalar"),
        ChangeKind.Package => L.T("Paket"),
        ChangeKind.Service => L.T("Servis"),
        ChangeKind.Startup => L.T("Başlangıç"),
        ChangeKind.Registry => L.T("Kayıt defteri"),
        ChangeKind.Network => L.T("Ağ"),
        _ => L.T("Diğer"),
    };
}
