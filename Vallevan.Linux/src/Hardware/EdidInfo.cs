namespace Vallevan.Linux.Hardware;

/// <summary>
/// Display data parsed from an EDID block: native resolution, refresh rate and physical size.
/// </summary>
public sealed record EdidInfo(
    string Name,          // display name
    int? Width,           // native px
    int? Height,
    double? RefreshHz,
    int? WidthMm,         // physical size
    int? HeightMm)
{
    /// <summary>
    /// Null unless both sizes are positive, so zero or unknown size gives no diagonal. Example: 600
    /// by 340 mm gives sqrt(475600)/25.4, about 27.2 inches.
    /// </summary>
    public double? DiagonalInches => WidthMm is > 0 and var wMm
                                  && HeightMm is > 0 and var hMm
        ? Math.Round(Math.Sqrt((double)wMm * wMm + (double)hMm * hMm) / 25.4, 1)
        : null;
}
