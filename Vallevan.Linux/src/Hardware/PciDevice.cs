namespace Vallevan.Linux.Hardware;

/// <summary>One PCI device from sysfs. Used for GPU, NIC, etc. classification.</summary>
public sealed record PciDevice(
    string Slot,        // "0000:65:00.0"
    string Class,       // "VGA compatible controller"
    string Vendor,      // "NVIDIA Corporation"
    string Device)      // "GeForce RTX 4090"
{
    /// <summary>
    /// Prefix match ignoring case, so a class string with extra text after the name still counts; a
    /// device may match both IsGpu and IsNetwork only if its class starts with both names.
    /// </summary>
    public bool IsGpu => Class.StartsWith("VGA compatible controller", StringComparison.OrdinalIgnoreCase)
                      || Class.StartsWith("3D controller", StringComparison.OrdinalIgnoreCase)
                      || Class.StartsWith("Display controller", StringComparison.OrdinalIgnoreCase);

    public bool IsNetwork => Class.StartsWith("Ethernet controller", StringComparison.OrdinalIgnoreCase)
                          || Class.StartsWith("Network controller", StringComparison.OrdinalIgnoreCase);
}
