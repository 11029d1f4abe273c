namespace Vallevan.Core.Hardware;

/// <summary>One graphics adapter. Unknown values stay null.</summary>
public sealed record GpuInfo
{
    public string Name { get; init; } = "";
    public string? Vendor { get; init; }
    public long? VramBytes { get; init; }
    public string? Driver { get; init; }
    public string? DriverVersion { get; init; }
    public string? DriverDate { get; init; }
    /// <summary>Current resolution and refresh, as text ("2560 × 1440 @ 144 Hz").</summary>
    public string? CurrentMode { get; init; }
}
