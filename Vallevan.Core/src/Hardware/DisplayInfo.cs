/*
 * Describes one display output as an immutable record whose connector, size, refresh rate and
 * diagonal may each be unknown (null).
 */
namespace Vallevan.Core.Hardware;

/// <summary>
/// One display panel/output.
/// </summary>
public sealed record DisplayInfo
{
    public string Name { get; init; } = "";
    public string? Connector { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public double? RefreshHz { get; init; }
    /// <summary>
    /// Defaults to true, so a record that never sets this flag counts as running in native mode.
    /// </summary>
    public bool IsNativeMode { get; init; } = true;
    public double? DiagonalInches { get; init; }
}
