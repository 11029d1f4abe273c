/*
 * Turns registry assignments and deletions into .reg script text and saves it. Set scripts group
 * entries by full key path so each key gets one bracketed section of name=value lines; deletion
 * scripts list whole-key removals first, then grouped value removals. WriteScript stores the text
 * with a byte order mark.
 */
using System.Globalization;
using System.Text;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Builds .reg-format scripts (as consumed by <c>reg import</c> / regedit) applying
/// <see cref="RegistryAssignment"/>s. Produces UTF-16 LE scripts with CRLF line
/// endings, the format regedit writes.
/// </summary>
public static class RegFileWriter
{
    public const string Header = "Windows Registry Editor Version 5.00";

    public static string BuildSetScript(IEnumerable<RegistryAssignment> assignments)
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append("\r\n\r\n");
        // Backslashes at the ends are trimmed and case is ignored, so "\Software\X\" and
        // "software\x" share one section, headed with the first entry's spelling.
        var groups = assignments.GroupBy(
            a => RegistryRootNames.Long(a.Root) + @"\" + a.Key.Trim('\\'),
            StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            sb.Append('[').Append(g.Key).Append("]\r\n");
            foreach (var a in g)
            {
                // An empty name is the key's default value, written as @.
                var name = a.Name.Length == 0 ? "@" : "\"" + Escape(a.Name) + "\"";
                sb.Append(name).Append('=').Append(FormatValue(a.Value, a.Type)).Append("\r\n");
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// DWord keeps the low 32 bits, so -1 becomes dword:ffffffff; QWord uses BitConverter byte
    /// order, so 1 on little-endian hardware gives 01,00,00,00,00,00,00,00. Expand strings end in
    /// one UTF-16 null, multi-strings separate items with one and end with two.
    /// </summary>
    public static string FormatValue(object value, RegistryValueType type) => type switch
    {
        RegistryValueType.String => "\"" + Escape(value.ToString() ?? "") + "\"",
        RegistryValueType.DWord =>
            "dword:" + Convert.ToUInt32(Convert.ToInt64(value, CultureInfo.InvariantCulture) & 0xFFFFFFFFL)
                .ToString("x8", CultureInfo.InvariantCulture),
        RegistryValueType.QWord => "hex(b):" +
            Hex(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))),
        RegistryValueType.Binary => "hex:" + Hex((byte[])value),
        RegistryValueType.ExpandString => "hex(2):" + Hex(Encoding.Unicode.GetBytes(value.ToString() + "\0")),
        RegistryValueType.MultiString =>
            "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0")),
        _ => "\"" + Escape(value.ToString() ?? "") + "\"",
    };

    /// <summary>
    /// Lowercase two-digit hex joined by commas: {0x0A, 0xFF} gives 0a,ff.
    /// </summary>
    private static string Hex(byte[] bytes)
        => string.Join(',', bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    public static string BuildDeletionScript(IEnumerable<RegistryDeletion> deletions)
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append("\r\n\r\n");
        var list = deletions.ToList();
        foreach (var d in list.Where(d => d.IsKey))
        {
            sb.Append("[-").Append(FullKey(d)).Append("]\r\n\r\n");
        }
        foreach (var g in list.Where(d => !d.IsKey).GroupBy(FullKey, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append('[').Append(g.Key).Append("]\r\n");
            foreach (var d in g)
            {
                // =- removes a value; @ names the default value.
                if (d.ValueName.Length == 0) sb.Append("@=-\r\n");
                else sb.Append('"').Append(Escape(d.ValueName)).Append("\"=-\r\n");
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    public static void WriteScript(string path, string content)
        => File.WriteAllText(path, content, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));

    public static string FullKey(RegistryDeletion d) => RegistryRootNames.Long(d.Root) + @"\" + d.Key.Trim('\\');

    /// <summary>
    /// Backslashes are doubled first so the backslash added before a quote is not doubled.
    /// </summary>
    public static string Escape(string s) => s.Replace(@"\", @"\\").Replace("\"", "\\\"");
}
