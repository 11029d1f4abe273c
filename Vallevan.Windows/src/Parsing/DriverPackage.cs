using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// A driver package in the driver store, seen from any angle: as the
/// INF on disk, as an enumerated child of the store, or as a row of
/// the online image's driver list. Everything else is optional — different
/// sources fill different views of the same package, so
/// <b>cross-source joins go through <see cref="PublishedName"/>
/// only</b>. Version-joining across sources silently mismatches when
/// the patch digits, the major, or the date serialization differ for
/// the same driver.
/// </summary>
/// <param name="PublishedName">The <c>oem*.inf</c> name, lowercase — the one identity every source shares.</param>
/// <param name="OriginalName">The publisher's <c>.inf</c> file name (*), or "" when the source doesn't carry it.</param>
/// <param name="Provider">The provider (*), "" when unknown.</param>
/// <param name="ClassName">The device class (*) — "n/a" for software families like printer extensions.</param>
/// <param name="ClassGuid">The class GUID (*), braces and uppercase as the source prints it, or "" when unknown.</param>
/// <param name="Version">Exactly as enumerated — drivers often have four-part versions. Parse to a comparable type at the call site, after normalizing, so displayed and compared versions can't diverge.</param>
/// <param name="Date">The driver date, when known.</param>
/// <param name="Folder">The directory in the store, when enumerated.</param>
/// <param name="BootCritical">Storage or boot-path drivers.</param>
/// <param name="Inbox">True for in-box drivers.</param>
public sealed record DriverPackage(string PublishedName, string OriginalName, string Provider,
    string ClassName, string ClassGuid, string Version, DateTimeOffset? Date,
    string? Folder = null, bool BootCritical = false, bool Inbox = false)
{
    /// <summary>
    /// Matched case-insensitively and anchored at both ends, so "OEM12.INF" counts but
    /// "oem12.inf.bak" or a bare "oem.inf" does not; at least one digit is required.
    /// </summary>
    static readonly Regex OemInf =
        new(@"^oem\d+\.inf$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unlike IsOemInfName this does not trim, so a published name with surrounding spaces reads as
    /// not an oem name here.
    /// </summary>
    public bool HasPublishedOemName => OemInf.IsMatch(PublishedName);

    /// <summary>
    /// Whether a name is an oem INF name. Null or blank is not one — so
    /// an optional text value passes through without a null check.
    /// </summary>
    public static bool IsOemInfName(string? name) => name != null && OemInf.IsMatch(name.Trim());
}
