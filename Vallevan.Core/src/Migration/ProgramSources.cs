/*
 * Names the four package sources and maps a source string to its operating system and a translated
 * heading; any string other than winget, unknown ones included, counts as Linux in ImportPlanner's
 * comparisons.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

/// <summary>
/// Listede kayıtlı paketin kaynağı, yani onu kuran paket yöneticisi.
/// </summary>
public static class ProgramSources
{
    public const string Apt = "apt";
    public const string Snap = "snap";
    public const string Flatpak = "flatpak";
    public const string Winget = "winget";

    public static readonly IReadOnlyList<string> All = [Apt, Snap, Flatpak, Winget];

    /// <summary>Hangi işletim sistemine ait olduğu.</summary>
    public static string OsOf(string source) => source == Winget ? ProgramList.Windows : ProgramList.Linux;

    /// <summary>
    /// Unknown sources fall back to the raw string, untranslated.
    /// </summary>
    public static string DisplayName(string source) => source switch
    {
        Apt => L.T("APT paketleri"),
        Snap => L.T("Snap paketleri"),
        Flatpak => L.T("Flatpak uygulamaları"),
        Winget => L.T("winget paketleri"),
        _ => source,
    };
}
