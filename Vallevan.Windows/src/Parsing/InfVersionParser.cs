/*
 * Reads an INF's [Version] section into an InfVersion, resolving %token% values from [Strings] or
 * the first [Strings.*] section, and decides whether the installed date and version equal an
 * offered one. Parse calls Section once for Version and once for the strings. Each call splits the
 * text into lines, drops ';' comments outside quotes and collects key=value pairs.
 * ContainsHardwareId stands apart and tests whether an ID occurs in text as a whole token.
 */
namespace Vallevan.Windows.Parsing;

using System.Globalization;
using System.Linq;

public sealed record InfVersion(string Class, string Provider, DateOnly? DriverDate, string? DriverVersion, string? ExtensionId)
{
    /// <summary>
    /// The installed driver matches the offer only when both dates are known and equal;
    /// versions are compared only when both are known.
    /// </summary>
    public bool MatchesOffer(DateOnly? offerDate, string? offerVersion)
    {
        // A missing date on either side is never a match, whatever the versions say.
        if (offerDate is null || DriverDate is null || offerDate != DriverDate)
        {
            return false;
        }

        if (offerVersion is null || DriverVersion is null)
        {
            return true;
        }

        // When both versions parse, they compare as System.Version values, so 1.02 equals 1.2.
        // Otherwise they compare as text, ignoring case.
        return Version.TryParse(offerVersion, out var o) && Version.TryParse(DriverVersion, out var d)
            ? o == d
            : string.Equals(offerVersion, DriverVersion, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Parses an installed driver's .inf: the [Version] section with DriverVer,
/// Class, Provider and ExtensionId, with %tokens% resolved from [Strings] (or [Strings.*]).
/// </summary>
public static class InfVersionParser
{
    public static InfVersion? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var version = Section(text, "Version");
        if (version.Count == 0)
        {
            return null;
        }

        var strings = StringsSection(text);
        // A missing key gives null; a present value is unquoted and has its token resolved.
        string? Get(string key) => version.TryGetValue(key, out var v) ? Resolve(v, strings) : null;

        var (date, drv) = ParseDriverVer(Get("DriverVer"));
        var ext = Get("ExtensionId");
        // ExtensionId loses its braces and is lowercased, so {AB-C} becomes ab-c, and an empty
        // value becomes null.
        return new InfVersion(Get("Class") ?? "", Get("Provider") ?? "", date, drv,
            string.IsNullOrEmpty(ext) ? null : ext.Trim('{', '}').ToLowerInvariant());
    }

    // DriverVer is in US order: MM/DD/YYYY
    public static (DateOnly? Date, string? Version) ParseDriverVer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (null, null);
        }

        // Only the first comma splits. A date that fails both formats gives a null date while the
        // version part is still returned, and an empty version part gives null.
        var parts = value.Split([','], 2, StringSplitOptions.TrimEntries);
        return (DateOnly.TryParseExact(parts[0], ["M/d/yyyy", "MM/dd/yyyy"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null, parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null);
    }

    /// <summary>hardware-ID appears as a PnP identifier (not a substring of a longer ID).</summary>
    public static bool ContainsHardwareId(string? text, string hardwareId)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(hardwareId))
        {
            return false;
        }

        static bool IsIdChar(char c) => char.IsLetterOrDigit(c) || c == '_';
        var hwid = hardwareId.Trim();
        for (var i = 0; (i = text.IndexOf(hwid, i, StringComparison.OrdinalIgnoreCase)) >= 0; i += hwid.Length)
        {
            var end = i + hwid.Length;
            // Letters, digits and underscore count as ID characters, so X\DEV_12 is not found in
            // X\DEV_123 but is found in X\DEV_12&SUB.
            if ((i == 0 || !IsIdChar(text[i - 1])) && (end >= text.Length || !IsIdChar(text[end])))
            {
                return true;
            }
        }

        return false;
    }

    private static Dictionary<string, string> Section(string text, string name)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inside = false;
        foreach (var raw in Lines(text))
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Every header resets inside, so repeated [Version] sections merge, with later
                // keys overwriting earlier ones.
                inside = line[1..^1].Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
            }
            else if (inside)
            {
                var eq = line.IndexOf('=');
                // Lines without '=', or with nothing before it, are ignored.
                if (eq > 0)
                {
                    dict[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
        }

        return dict;
    }

    private static Dictionary<string, string> StringsSection(string text)
    {
        var s = Section(text, "Strings");
        if (s.Count > 0)
        {
            return s;
        }

        foreach (var raw in Lines(text))
        {
            var line = raw.Trim();
            // The first [Strings.*] header in file order is used only when [Strings] has no keys.
            if (line.StartsWith("[Strings.", StringComparison.OrdinalIgnoreCase) && line.EndsWith(']'))
            {
                return Section(text, line[1..^1].Trim());
            }
        }

        return s;
    }

    private static string Resolve(string value, Dictionary<string, string> strings)
    {
        var v = Unquote(value);
        // Only a value made of a single %name% token with a known name is replaced; anything else
        // comes back unquoted but otherwise as is.
        return v.Length > 2 && v[0] == '%' && v[^1] == '%' && strings.TryGetValue(v[1..^1], out var s) ? Unquote(s) : v;
    }

    private static string Unquote(string v)
    {
        v = v.Trim();
        // Doubled quotes inside a quoted value collapse to one.
        return v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\"\"", "\"") : v;
    }

    private static string StripComment(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                // Toggling quote state keeps a ';' inside quotes from starting a comment.
                quoted = !quoted;
            }
            else if (line[i] == ';' && !quoted)
            {
                return line[..i];
            }
        }

        return line;
    }

    /// <summary>
    /// Splitting on '\n' and trimming '\r' handles both LF and CRLF files.
    /// </summary>
    private static IEnumerable<string> Lines(string text) => text.Split('\n').Select(l => l.TrimEnd('\r'));
}
