namespace Vallevan.Windows.Parsing;

using System.Globalization;

/// <summary>
/// Indirect resource strings ("@{pkg}?ms-resource://..." or "@file.dll,-id").
/// </summary>
public static class IndirectString
{
    /// <summary>"@{pkg}..." → package name resource. Otherwise "@file.dll,-id" → file resource.</summary>
    public static bool IsIndirect(string? s) => !string.IsNullOrEmpty(s) && s[0] == '@';

    /// <summary>"@file.dll,-id" → ("file.dll", id); false — ms-resource ("@{pkg}?...") or regular string.</summary>
    public static bool TryParse(string? s, out string dll, out int id)
    {
        dll = "";
        id = 0;
        // "@{" starts an ms-resource reference, which has no dll and id to return.
        if (!IsIndirect(s) || s!.Length < 2 || s[1] == '{')
        {
            return false;
        }

        // The last comma is used, so a comma inside the file path stays part of the dll.
        var comma = s.LastIndexOf(',');
        if (comma <= 1 || !int.TryParse(s[(comma + 1)..].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var rawId))
        {
            return false;
        }

        dll = s[1..comma].Trim().Trim('"');
        // "@shell32.dll,-21" gives id 21. A positive id yields the same value.
        id = Math.Abs(rawId);
        return dll.Length > 0;
    }
}
