namespace Vallevan.Windows.Parsing;

/// <summary>
/// What Windows Update's own catalogue says about one driver — the vendor's version and date for a device, when its catalogue carries them.
/// </summary>
public sealed record WuDriverOffer(
    string   UpdateId,
    string   Title,
    string   DriverClass,
    string   Manufacturer,
    string   Model,
    string   Provider,
    string   HardwareId,
    DateOnly? DriverDate,
    string   Version,
    long     DownloadBytes,
    bool     BrowseOnly,
    bool     IsDownloaded,
    bool     EulaAccepted,
    bool     CanRequestUserInput,
    int      RebootBehavior,
    int      DeviceProblem)
{
    /// <summary>An OPTIONAL update is one offered for browsing only.</summary>
    public bool IsOptional => BrowseOnly;

    /// <summary>
    /// True when the driver class is "Extension".
    /// </summary>
    public bool IsExtension => DriverClass.Equals("Extension", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the driver class is "Firmware".</summary>
    public bool IsFirmware => DriverClass.Equals("Firmware", StringComparison.OrdinalIgnoreCase);

    /// <summary>Provider when present, else the manufacturer — whichever names who makes this update.</summary>
    public string Vendor => Provider.Length > 0 ? Provider : Manufacturer;

    /// <summary>The model name, falling back to the update title — catalogue entries vary in how much of this they actually set.</summary>
    public string DisplayModel => Model.Length > 0 ? Model : Title;
}
