using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Matches Windows Update driver offers to inventory devices and decides, per device, whether
/// the pending offer beats what is installed.
/// </summary>
public static class DriverUpdateMatcher
{
    /// <summary>The problem code Windows reports for a device with no driver installed.</summary>
    public const int NoDriverErrorCode = 28;

    /// <summary>
    /// Matches offers to devices and installed drivers. <paramref name="drivers"/>, when
    /// supplied, is the authoritative installed-driver list for the devices; when omitted the
    /// comparison is reported as unknown.
    /// </summary>
    public static IReadOnlyList<DriverUpdateMatch> Match(
        IEnumerable<WuDriverOffer> offers,
        IReadOnlyList<PnpDeviceIds>? devices,
        IReadOnlyList<PnpDriver>? drivers)
    {
        Dictionary<string, PnpDriver> byDevice = new(StringComparer.OrdinalIgnoreCase);
        // A null driver list is treated as empty, so every device misses the lookup; the
        // comparison step checks drivers for null separately and reports Unknown.
        foreach (PnpDriver driver in drivers ?? [])
        {
            if (driver.DeviceId.Length > 0)
            {
                // TryAdd keeps the first entry per device id, case-insensitively, so a later
                // duplicate for the same device never replaces it.
                byDevice.TryAdd(driver.DeviceId, driver);
            }
        }

        List<DriverUpdateMatch> matches = [];
        foreach (WuDriverOffer offer in offers)
        {
            string hwid = offer.HardwareId.Trim();
            IReadOnlyList<PnpDeviceIds> consuming = [];
            DriverMatchKind kind = DriverMatchKind.None;

            // An empty or blank hardware id never matches anything, so such an offer stays None
            // and is compared as Unknown.
            if (hwid.Length > 0 && devices != null)
            {
                consuming = devices
                    .Where(d => d.HardwareIds.Contains(hwid, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (consuming.Count > 0)
                {
                    kind = DriverMatchKind.HardwareId;
                }
                else
                {
                    // Compatible ids are only searched when no device carries the id as a hardware
                    // id, so one offer never mixes both kinds of match.
                    consuming = devices
                        .Where(d => d.CompatibleIds.Contains(hwid, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                    if (consuming.Count > 0)
                    {
                        kind = DriverMatchKind.CompatibleId;
                    }
                }
            }

            // Fallback: a driver entry with the offer's exact hardware id is the same
            // hardware, even when no listed device carried that id.
            if (kind == DriverMatchKind.None && hwid.Length > 0 && drivers != null)
            {
                List<PnpDriver> sameHwid = drivers
                    .Where(d => d.HardwareId.Equals(hwid, StringComparison.OrdinalIgnoreCase) && d.DeviceId.Length > 0)
                    .ToList();
                if (sameHwid.Count > 0)
                {
                    // The synthesized device has error code 0 and no compatible ids, so
                    // DeviceHasProblem then rests on the offer's own problem code alone.
                    consuming = sameHwid
                        .Select(d => new PnpDeviceIds(d.DeviceId, d.DeviceName, d.DeviceClass, 0, [d.HardwareId], []))
                        .ToList();
                    kind = DriverMatchKind.DriverHardwareId;
                }
            }

            // Devices without an entry in byDevice are dropped here, so currents can be shorter
            // than consuming.
            List<PnpDriver> currents = consuming.Select(d => byDevice.GetValueOrDefault(d.DeviceId))
                .OfType<PnpDriver>().ToList();
            // An entry with neither an INF nor a version counts as no driver, which yields
            // NoDriver below when a device was matched.
            PnpDriver? current = currents.FirstOrDefault(c => c.InfName.Length > 0 || c.DriverVersion.Length > 0);

            // A device exists but Windows has no driver record for it at all.
            bool noInstalledDriver = kind != DriverMatchKind.None && current == null;

            // Order matters: extensions win over a missing driver list, and a missing list wins
            // over NoDriver, so omitting drivers never reports a device as driverless.
            DriverComparison comparison = kind == DriverMatchKind.None
                ? DriverComparison.Unknown
                : offer.IsExtension
                    // Extensions refine an installed driver rather than being installable
                    // on their own, so their version says nothing about which is current.
                    ? DriverComparison.Extension
                    : drivers == null
                        ? DriverComparison.Unknown
                        : noInstalledDriver
                            ? DriverComparison.NoDriver
                            : Compare(offer.Version, offer.DriverDate, current?.DriverVersion, current?.DriverDay);

            matches.Add(new DriverUpdateMatch(
                offer,
                consuming,
                current,
                currents.Where(c => c.InfName.Length > 0).ToList(),
                kind,
                comparison));
        }

        return matches;
    }

    /// <summary>
    /// Compares an offer's version against an installed one, preferring the dotted version
    /// and falling back onto the driver date when either side is absent or unparseable.
    /// </summary>
    public static DriverComparison Compare(string newVersion, DateOnly? newDate, string? currentVersion,
        DateOnly? currentDate)
    {
        if (System.Version.TryParse(newVersion, out Version? versionNew)
            && System.Version.TryParse(currentVersion, out Version? versionOld))
        {
            return versionNew > versionOld ? DriverComparison.Newer
                : versionNew == versionOld ? DriverComparison.Same
                : DriverComparison.Older;
        }

        if (newDate is { } dateNew && currentDate is { } dateOld)
        {
            return dateNew > dateOld ? DriverComparison.Newer
                : dateNew == dateOld ? DriverComparison.Same
                : DriverComparison.Older;
        }

        return DriverComparison.Unknown;
    }
}
