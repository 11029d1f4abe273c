using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Windows event log XML parser.
///
/// Handles:
///   - optional &lt;?xml?&gt; declaration
///   - multiple &lt;Event&gt; elements at the top of the document
///   - bare Event elements emitted back-to-back without a wrapper
///
/// The text is parsed as a document first and, if that fails, each Event
/// fragment is parsed on its own.
/// </summary>
public static class EventXmlParser
{
    /// <summary>
    /// The required whitespace or '&gt;' after "&lt;Event" keeps EventData and EventID tags from
    /// being taken as event starts.
    /// </summary>
    private static readonly Regex EventStart =
        new("<Event[\\s>]", RegexOptions.Compiled);

    /// <summary>
    /// DateTimeOffset accepts at most seven fraction digits, so ".123456789Z" is cut to ".1234567Z"
    /// before parsing.
    /// </summary>
    private static readonly Regex LongFraction =
        new("(\\.\\d{7})\\d+", RegexOptions.Compiled);

    public static IReadOnlyList<EventRecord> Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<EventRecord>();
        var list = new List<EventRecord>();

        try
        {
            // The wrapper lets several top-level Event elements parse as one document. The prolog
            // is removed first because it is not valid inside an element.
            var wrapped = "<Events>" + StripDeclaration(text) + "</Events>";
            var doc = XElement.Parse(wrapped, LoadOptions.None);
            foreach (var e in doc.Elements())
            {
                var rec = Read(e);
                if (rec != null) list.Add(rec);
            }
            return list;
        }
        catch (XmlException) { /* fallback below */ }

        // Fragment fallback: locate Event open tags and slice each one up
        // to the next Event open tag (or EOF).
        var starts = EventStart.Matches(text).Select(m => m.Index).ToList();
        for (int i = 0; i < starts.Count; i++)
        {
            // A fragment runs to the next Event start or the end of the text, so any trailing text
            // stays attached to the last event. If that makes the fragment fail to parse, only
            // that event is skipped.
            int end = (i + 1 < starts.Count) ? starts[i + 1] : text.Length;
            string frag = text.Substring(starts[i], end - starts[i]);
            try
            {
                var rec = Read(XElement.Parse(frag.Trim()));
                if (rec != null) list.Add(rec);
            }
            catch (XmlException) { /* skip malformed, keep rest */ }
        }
        return list;
    }

    /// <summary>
    /// Strip the &lt;?xml ... ?&gt; prolog if present, since it cannot
    /// appear inside the wrapper element.
    /// </summary>
    private static string StripDeclaration(string text)
    {
        var trimmed = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (!trimmed.StartsWith("<?xml", StringComparison.Ordinal))
            return trimmed;
        var end = trimmed.IndexOf("?>", StringComparison.Ordinal);
        // An unterminated declaration is left in place, so the wrapped parse fails and the
        // fragment fallback runs.
        return end >= 0 ? trimmed.Substring(end + 2) : trimmed;
    }

    private static EventRecord? Read(XElement e)
    {
        if (e.Name.LocalName != "Event") return null;
        var sys = Child(e, "System");
        if (sys is null) return null;

        var providerName = Child(sys, "Provider")?.Attribute("Name")?.Value ?? "";
        // Events without a parsable integer EventID are dropped, while a missing provider name
        // becomes "".
        if (!int.TryParse(Child(sys, "EventID")?.Value.Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return null;
        var t = ParseTime(Child(sys, "TimeCreated")?.Attribute("SystemTime")?.Value);

        // EventData: Name/Value pairs. UserData: one child containing nested
        // typed elements.
        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var positional = new List<string>();
        var ed = Child(e, "EventData");
        if (ed is not null)
        {
            foreach (var d in ed.Elements().Where(x => x.Name.LocalName == "Data"))
            {
                var v = d.Value.Trim();
                // Positional keeps every value in document order, including unnamed ones. Named
                // keeps the last value for a repeated name, compared case-insensitively.
                positional.Add(v);
                var name = d.Attribute("Name")?.Value;
                if (!string.IsNullOrEmpty(name)) named[name] = v;
            }
        }
        else
        {
            var ud = Child(e, "UserData");
            // Only the first child of UserData is read, and its direct children become the values.
            var inner = ud is null ? null : ud.Elements().FirstOrDefault();
            if (inner is not null)
                foreach (var el in inner.Elements())
                {
                    var v = el.Value.Trim();
                    positional.Add(v);
                    named[el.Name.LocalName] = v;
                }
        }

        return new EventRecord(providerName, id, t, named, positional);
    }

    private static XElement? Child(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(x => x.Name.LocalName == localName);

    /// <summary>
    /// Parse with >7-digit fraction tolerance: any fraction digits beyond
    /// the seventh are dropped before parsing.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var clean = LongFraction.Replace(value.Trim(), "$1");
        // A time without an offset is taken as UTC, and the result is always converted to UTC.
        // Unparsable text gives null.
        return DateTimeOffset.TryParse(clean, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;
    }
}
