namespace Vallevan.Core.Hardware;

/// <summary>
/// System, motherboard and firmware identity. Every field defaults to null: the Windows parser
/// compares against an empty instance to tell "nothing read".
/// </summary>
public sealed record BoardInfo
{
    public string? SystemVendor { get; init; }
    public string? SystemModel { get; init; }
    public string? BoardVendor { get; init; }
    public string? BoardModel { get; init; }
    public string? BoardVersion { get; init; }
    public string? BiosVendor { get; init; }
    public string? BiosVersion { get; init; }
    public string? BiosDate { get; init; }
    public string? Chassis { get; init; }
}
