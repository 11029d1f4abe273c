using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// A pending driver replacement matched to the devices that need it, and compared against
/// whatever the machine currently has installed for those devices.
/// </summary>
/// <remarks>
/// The current driver is taken from the inventory entry bound to the device the offer
/// targets. <see cref="CurrentAll"/> holds every installed driver entry with an INF for the
/// matched devices.
/// </remarks>
public sealed record DriverUpdateMatch(
    WuDriverOffer Offer,
    IReadOnlyList<PnpDeviceIds> Devices,
    PnpDriver? Current,
    IReadOnlyList<PnpDriver> CurrentAll,
    DriverMatchKind Kind,
    DriverComparison Comparison)
{
    /// <summary>Whether any inventory device carries the offer's hardware id at all.</summary>
    public bool DeviceFound => Kind != DriverMatchKind.None;

    /// <summary>The consuming device's friendly name, whichever source is populated.</summary>
    public string DeviceName
        => Devices.FirstOrDefault(d => d.Name.Length > 0)?.Name
           ?? (Current?.DeviceName is { Length: > 0 } ? Current.DeviceName
           : Offer.DisplayModel);

    /// <summary>
    /// Whether a device that needs this update is currently errored, which is the difference
    /// between updating an optional driver and reinstalling a broken one.
    /// </summary>
    public bool DeviceHasProblem => Offer.DeviceProblem != 0 || Devices.Any(d => d.ErrorCode != 0);

    /// <summary>The OEM package numbers currently providing this hardware id, distinct, in order.</summary>
    public IReadOnlyList<string> CurrentOemInfs => CurrentAll
        .Where(d => d.IsOemPackage)
        .Select(d => d.InfName.Trim().ToLowerInvariant())
        .Distinct()
        .ToList();
}

/// <summary>How and how confidently a pending driver update was tied to a device.</summary>
public enum DriverMatchKind
{
    /// <summary>The offer's hardware id matched a device's HardwareId.</summary>
    HardwareId,

    /// <summary>The device had no matching HardwareId but kept it as a compatible id.</summary>
    CompatibleId,

    /// <summary>No device in the snapshot carried the hardware id at all.</summary>
    None,

    /// <summary>
    /// No matching <c>Win32_PnPSignedDriver</c> device exists, but Windows still reports a
    /// driver with the same hardware id. Matched by that hardware id.
    /// </summary>
    DriverHardwareId,
}

/// <summary>The result of comparing an offer's version with what the matched device has.</summary>
public enum DriverComparison
{
    /// <summary>The offer is newer than everything installed.</summary>
    Newer,

    /// <summary>The offer matches the installed version exactly.</summary>
    Same,

    /// <summary>The offer is an older build than the installed driver.</summary>
    Older,

    /// <summary>
    /// The device exists but Windows has no driver installed for it at all. This is the case
    /// that matters most: an update for a device nothing is driving.
    /// </summary>
    NoDriver,

    /// <summary>The offer is an extension package that refines an installed driver.</summary>
    Extension,

    /// <summary>Version and date were not comparable.</summary>
    Unknown,
}
