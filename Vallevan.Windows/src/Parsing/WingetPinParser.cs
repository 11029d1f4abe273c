using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses <c>winget pin list</c> output.
///
/// Unlike <c>upgrade</c> and <c>list</c>, this output ends each row with the pin type, so
/// columns are located from the right: <c>Name Id Version Source PinType [PinnedVersion]</c>.
/// </summary>
public static class WingetPinParser
{
    private static readonly Regex DashLine = new(@"^-{6,}\s*$", RegexOptions.Compiled);
    private static readonly HashSet<string> PinTypes = new(
        StringComparer.OrdinalIgnoreCase) { "Pinning", "Gating", "Blocking" };

    public static IReadOnlyList<WingetPin> Parse(string output)
    {
        var pins = new List<WingetPin>();
        if (string.IsNullOrWhiteSpace(output)) return pins;

        var lines = output.Split('\n')
            .Select(raw =>
            {
                // Drop the trailing CR of a CRLF ending first, so LastIndexOf finds only a redraw
                // CR inside the line and keeps the last frame.
                var frame = raw.TrimEnd('\r');
                var last = frame.LastIndexOf('\r');
                return (last >= 0 ? frame[(last + 1)..] : frame).TrimEnd();
            })
            .ToList();

        var pastHeader = false;
        foreach (var line in lines)
        {
            if (DashLine.IsMatch(line))
            {
                pastHeader = true;
                continue;
            }
            // Rows before the first dash ruler are the column header and any preamble, never pins.
            if (!pastHeader || string.IsNullOrWhiteSpace(line)) continue;

            var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            // Find the pin type by scanning for a known token rather than hardcoding offsets,
            // so a missing PinnedVersion cannot shift everything.
            var typeIndex = Array.FindLastIndex(tokens, PinTypes.Contains);
            // Name, Id, Version and Source must all sit left of the pin type, so index 4 is the
            // first allowed; shorter rows are skipped.
            if (typeIndex < 4) continue;

            // Everything left of Id is the name, so a name with spaces stays whole: "My Tool X.Y
            // 1.0 winget Pinning" gives Name "My Tool".
            pins.Add(new WingetPin(
                Name:          string.Join(' ', tokens[..(typeIndex - 3)]),
                Id:            tokens[typeIndex - 3],
                Version:       tokens[typeIndex - 2],
                Source:        tokens[typeIndex - 1],
                PinType:       tokens[typeIndex],
                PinnedVersion: typeIndex + 1 < tokens.Length ? tokens[typeIndex + 1] : null));
        }

        return pins;
    }
}
