using System.Linq;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Eenvoudige verwerker voor checksumlijsten van releases. Elke regel bevat een hash van
/// 64 hextekens, gevolgd door spatie of tab en een (eventueel met <c>*</c> gemarkeerd) pad.
/// </summary>
public static class ChecksumList
{
    /// <summary>
    /// Zoekt de hash van een bestand in een checksumlijst. Alleen het laatste padsegment
    /// van elke regel wordt exact vergeleken met <paramref name="fileName"/>.
    /// </summary>
    /// <param name="text">De inhoud van de checksumlijst.</param>
    /// <param name="fileName">De bestandsnaam zonder map, bijv. <c>setup.zip</c>.</param>
    /// <returns>De hash in kleine letters, of <c>null</c> als er geen overeenkomst is.</returns>
    public static string Find(string text, string fileName)
    {
        foreach (var rawLine in text.Split('\n'))
        {
            // Trim also removes the '\r' left by CRLF line endings.
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var separator = line.IndexOfAny(new[] { ' ', '\t' });
            // The first space or tab must sit at index 64, so the hash is exactly 64 characters;
            // lines without one are skipped too.
            if (separator != 64)
            {
                continue;
            }

            var hash = line[..64];
            if (!hash.All(char.IsAsciiHexDigit))
            {
                continue;
            }

            // Drops the optional '*' marker and the whitespace around it, so " *dist/setup.zip"
            // becomes "dist/setup.zip".
            var actualPath = line[separator..].Trim().TrimStart('*').Trim();
            var slash = actualPath.LastIndexOf('/');
            if (slash >= 0)
            {
                actualPath = actualPath[(slash + 1)..];
            }

            // Case-sensitive; the first matching line wins.
            if (string.Equals(actualPath, fileName, System.StringComparison.Ordinal))
            {
                return hash.ToLowerInvariant();
            }
        }

        return null;
    }
}
