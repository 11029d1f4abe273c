namespace Vallevan.Core.Hardware;

/// <summary>One physical network adapter. Only the masked MAC is kept (see <see cref="HardwarePrivacy.MaskMac"/>).</summary>
public sealed record NetworkAdapterInfo
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public string? MacMasked { get; init; }
    public bool? Connected { get; init; }
    public IReadOnlyList<string> IPv4 { get; init; } = [];
    public long? SpeedBitsPerSecond { get; init; }
    public bool Wireless { get; init; }
}
