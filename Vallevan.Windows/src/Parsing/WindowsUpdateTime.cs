using System;
using System.Globalization;

namespace Vallevan.Windows.Parsing;

/// <summary>Parses offset-free timestamps ("yyyy-MM-dd HH:mm:ss") as UTC instants, so they compare
/// against UTC instead of the machine's local wall-clock reading.</summary>
public static class WindowsUpdateTime
{
    // Only explicit formats — never the general parser.
    private static readonly string[] Formats =
    [
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-ddTHH:mm:ss",
    ];

    /// <summary>The timestamp as a UTC instant, or <see langword="null"/> when it cannot be read.</summary>
    /// <param name="value">Raw timestamp text.</param>
    /// <returns>Instant, or <see langword="null"/>.</returns>
    public static DateTimeOffset? Parse(string? value)
    {
        // Blank or whitespace-only input returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // AssumeUniversal marks the offset-free text as UTC and AdjustToUniversal keeps Kind as
        // Utc, so the zero offset below matches the stored instant.
        return DateTime.TryParseExact(value.Trim(), Formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp)
            ? new DateTimeOffset(stamp, TimeSpan.Zero)
            : null;
    }
}
