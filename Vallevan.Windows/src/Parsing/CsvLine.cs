using System.Text;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Splits one line of CSV output into fields. <c>Export-Csv</c> quotes every
/// field and doubles an embedded quote, so a value with a comma in it or a path
/// with spaces round-trips.
/// </summary>
public static class CsvLine
{
    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        // Quotes may open or close anywhere in a field and are never copied out, so a"b"c reads as
        // abc.
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // "" inside quotes is a literal quote, not the end of the field.
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = false;
                }
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field and "a," gives
        // two.
        fields.Add(current.ToString());
        return fields;
    }
}
