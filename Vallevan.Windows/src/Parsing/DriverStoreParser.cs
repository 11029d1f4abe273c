using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses the three driver sources into <see cref="DriverPackage"/>. Pure
/// text/JSON in, typed out, no process launches. Whether a value means
/// anything is the caller's business downstream.
/// </summary>
public static class DriverStoreParser
{
    static readonly Regex Guid = new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$",
        RegexOptions.Compiled);

    // A date followed by a version on one value.
    static readonly Regex DateAndVersion = new(
        @"^(\d{1,4}[./-]\d{1,2}[./-]\d{1,4})\s+(\d+(?:\.\d+){1,3})$", RegexOptions.Compiled);

    /// <summary>
    /// Multiline lets ^ match at any line start, so the first DriverVer line anywhere in the text
    /// wins, and one that is commented out with a leading ';' never matches.
    /// </summary>
    static readonly Regex DriverVerLine = new(
        @"^\s*DriverVer\s*=\s*([^,;\s]+)\s*,\s*([0-9.]+)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: TryParseExact takes the first format that fits, so "03/04/2021" reads as
    /// March 4 and the day-first "dd/MM/yyyy" only catches values like "25/04/2021" that the
    /// month-first forms reject.
    /// </summary>
    static readonly string[] DateFormats =
        ["MM/dd/yyyy", "M/d/yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy/MM/dd",
            "dd/MM/yyyy", "dd-MM-yyyy", "yyyy.MM.dd"];

    /// <summary>
    /// Dates are reformatted to yyyy-MM-dd in the script itself, so ParseDate never sees a
    /// culture-formatted date from this source; @() keeps a single driver serialized as an array.
    /// </summary>
    public const string WindowsDriverScript =
        """ConvertTo-Json -InputObject @(Get-WindowsDriver -Online -ErrorAction Stop | Select-Object Driver,OriginalFileName,ProviderName,ClassName,ClassGuid,Version,@{n='Date';e={ if ($_.Date) { ([datetime]$_.Date).ToString('yyyy-MM-dd') } }},BootCritical,Inbox) -Depth 2""";

    /// <summary>
    /// Filtering, lowercasing and de-duplication already happen in the shell, but ParseInUse checks
    /// and lowercases again rather than relying on it.
    /// </summary>
    public const string InUseScript =
        """ConvertTo-Json -InputObject @(Get-CimInstance Win32_PnPSignedDriver -ErrorAction Stop | Where-Object { $_.InfName -like 'oem*.inf' } | ForEach-Object { $_.InfName.ToLowerInvariant() } | Sort-Object -Unique)""";

    /// <summary>The JSON of <see cref="WindowsDriverScript"/>. Empty for blank text, null when the text is not JSON.</summary>
    public static IReadOnlyList<DriverPackage>? ParseWindowsDriver(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) {
            return [];
        }

        using var doc = JsonOutput.Parse(json);
        if (doc is null) {
            return null;
        }

        var packages = new List<DriverPackage>();
        foreach (var e in JsonOutput.Items(doc.RootElement)) {
            if (e.ValueKind != JsonValueKind.Object) {
                continue;
            }

            var name = JsonOutput.Text(e, "Driver");
            // Rows without an oem name, such as in-box drivers, are dropped, so the Inbox flag can
            // only be true for an oem package.
            if (!DriverPackage.IsOemInfName(name)) {
                continue;
            }

            var original = JsonOutput.Text(e, "OriginalFileName");
            // OriginalFileName is a full path into the store: its file name becomes OriginalName
            // and its directory becomes Folder.
            packages.Add(new DriverPackage(name.ToLowerInvariant(),
                original.Length > 0 ? WinPath.FileName(original) : "",
                JsonOutput.Text(e, "ProviderName"),
                JsonOutput.Text(e, "ClassName"), JsonOutput.Text(e, "ClassGuid"), JsonOutput.Text(e, "Version"),
                ParseDate(JsonOutput.Text(e, "Date")),
                original.Length > 0 ? WinPath.DirectoryName(original) : null,
                Bool(JsonOutput.Property(e, "BootCritical")), Bool(JsonOutput.Property(e, "Inbox"))));
        }

        return packages;
    }

    /// <summary>
    /// <c>pnputil /enum-drivers</c>. Blocks split on blank lines; within a
    /// block: the oem name, then the original .inf (the first non-oem .inf
    /// after it), then the provider and the class name in the two values
    /// that follow. A GUID in the provider slot, or a GUID or date/version
    /// string in the class slot, empties that field rather than silently
    /// taking its place.
    /// </summary>
    public static IReadOnlyList<DriverPackage> ParsePnpUtil(string text)
    {
        var packages = new List<DriverPackage>();
        if (string.IsNullOrWhiteSpace(text)) {
            return packages;
        }

        foreach (var block in Blocks(text)) {
            var values = block.Select(ValueOf).ToList();

            var nameIndex = values.FindIndex(DriverPackage.IsOemInfName);
            if (nameIndex < 0) {
                continue;
            }

            // The search starts after the oem name, so an original .inf printed before it is never
            // taken.
            var originalIndex = values.FindIndex(nameIndex + 1, v =>
                v.EndsWith(".inf", StringComparison.OrdinalIgnoreCase) && !DriverPackage.IsOemInfName(v));
            var original = originalIndex >= 0 ? values[originalIndex] : "";
            // Provider and class are read by position after the original name; with no original
            // name both stay empty.
            var provider = originalIndex >= 0 && originalIndex + 1 < values.Count ? values[originalIndex + 1] : "";
            var className = originalIndex >= 0 && originalIndex + 2 < values.Count ? values[originalIndex + 2] : "";
            if (Guid.IsMatch(provider)) {
                provider = "";
            }

            if (Guid.IsMatch(className) || DateAndVersion.IsMatch(className)) {
                className = "";
            }

            // The GUID and the date/version are taken wherever they sit in
            // the block — neither is promised by position alone.
            var classGuid = values.FirstOrDefault(v => Guid.IsMatch(v)) ?? "";
            // Only the first date/version value in the block is used; with none, Version is "" and
            // Date is null.
            var match = values.Select(v => DateAndVersion.Match(v)).FirstOrDefault(m => m.Success);
            packages.Add(new DriverPackage(values[nameIndex].ToLowerInvariant(), original,
                provider, className, classGuid,
                match?.Groups[2].Value ?? "", match != null ? ParseDate(match.Groups[1].Value) : null));
        }

        return packages;
    }

    /// <summary>The published names a PnP binding is actually using, from <see cref="InUseScript"/>. null when the text is not a JSON list at all.</summary>
    public static IReadOnlySet<string>? ParseInUse(string? json)
    {
        if (json == null) {
            return null;
        }

        if (string.IsNullOrWhiteSpace(json)) {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // A single name comes unwrapped rather than as a one-element array.
        using var doc = JsonOutput.Parse(json.Trim().StartsWith('"') ? "[" + json.Trim() + "]" : json);
        if (doc == null) {
            return null;
        }

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray() : Enumerable.Empty<JsonElement>()) {
            if (e.ValueKind == JsonValueKind.String && DriverPackage.IsOemInfName(e.GetString())) {
                set.Add(e.GetString()!.Trim().ToLowerInvariant());
            }
        }

        return set;
    }

    /// <summary>
    /// <c>DriverVer=mm/dd/yyyy,x.y.z.w</c> in an INF's [Version] section — the
    /// version installed packages actually carry.
    /// </summary>
    public static (DateTimeOffset? Date, string Version)? ParseDriverVer(string? infText)
    {
        if (string.IsNullOrEmpty(infText)) {
            return null;
        }

        var match = DriverVerLine.Match(infText);
        return match.Success ? (ParseDate(match.Groups[1].Value), match.Groups[2].Value.Trim('.')) : null;
    }

    public static DateTimeOffset? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) {
            return null;
        }

        s = s.Trim();
        if (DateTime.TryParseExact(s, DateFormats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d)) {
            // Only the calendar date is kept, with the local offset applied because of
            // AssumeLocal; dates that fit no format fall through to the other date parser.
            return new DateTimeOffset(d.Date);
        }

        return DefenderStatusParser.ParseDate(s);
    }

    private static IEnumerable<List<string>> Blocks(string text)
    {
        var lines = new List<string>();
        // Removing '\r' first means CRLF output still splits on blank lines; a line of spaces
        // alone also ends a block.
        foreach (var raw in text.Replace("\r", "").Split('\n')) {
            if (raw.Trim().Length == 0) {
                if (lines.Count > 0) {
                    yield return lines;
                    lines = new List<string>();
                }
            }
            else {
                lines.Add(raw);
            }
        }

        if (lines.Count > 0) {
            yield return lines;
        }
    }

    private static string ValueOf(string line)
    {
        // Only the first colon splits, so a value that contains colons, such as a path with a
        // drive letter, keeps its later colons.
        var colon = line.IndexOf(':');
        return (colon >= 0 ? line[(colon + 1)..] : line).Trim();
    }

    /// <summary>
    /// Accepts true, "True"/"true" text or a non-zero integer; missing, null or anything else
    /// counts as false.
    /// </summary>
    private static bool Bool(JsonElement? e) =>
        e?.ValueKind switch {
            JsonValueKind.True => true,
            JsonValueKind.String => bool.TryParse(e.Value.GetString(), out var b) && b,
            JsonValueKind.Number => e.Value.TryGetInt32(out var i) && i != 0,
            _ => false,
        };
}
