using Vallevan.Core.Localization;

namespace Vallevan.App.Design;

/// <summary>
/// Yer tutuculu klasör dokümu için örnek paylaşılan klasörler.
/// </summary>
internal static class DesignFolders
{
    /// <summary>
    /// Each name goes through L.T on every read, so the displayed text follows the active language
    /// rather than being fixed at startup.
    /// </summary>
    public static string Desktop => L.T("Masaüstü");
    public static string Documents => L.T("Belgeler");
    public static string Downloads => L.T("İndirilenler");
    public static string Music => L.T("Müzik");
    public static string Pictures => L.T("Resimler");
    public static string Videos => L.T("Videolar");
}
