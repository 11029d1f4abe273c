/*
 * Collects one day's trend readings on Windows from three sources: fixed volumes from DriveInfo,
 * physical disks with reliability counters from a single PowerShell query, and battery health from
 * the health module's battery report. Each source is converted to TrendReading values by shared
 * helpers and appended to one list in that order. The disk query wraps both result sets in one
 * JSON object, so the parser receives a single document. If reliability counters cannot be read,
 * an empty array is left in place and the disk list is still returned.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Windows.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Sensors;

namespace Vallevan.Windows;

/// <summary>
/// Günlük anlık görüntü örnekleyicisi (Windows): birimler, fiziksel diskler ve
/// pil sağlığı.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTrendSampler : ITrendSampler
{
    private readonly CommandRunner _commands;
    /// <summary>
    /// This directory is only passed on to the battery report reader.
    /// </summary>
    private readonly string _configDir;

    public WindowsTrendSampler(CommandRunner commands, string configDir)
    {
        _commands = commands;
        _configDir = configDir;
    }

    public async Task<IReadOnlyList<TrendReading>> CollectAsync(CancellationToken ct)
    {
        // Volume readings come first in the returned list, followed by disks and then batteries.
        var readings = new List<TrendReading>(TrendFindings.VolumeReadings(FixedVolumes()));

        CommandResult disks = await PowerShellRunner.RunAsync(_commands,
            // Toplu sorgu: iki ayrı PowerShell turu yerine tek tur. ReliabilityCounter try/catch ile sarılı — her sistemde desteklenmeyebilir.
            "$d = @(Get-PhysicalDisk -ErrorAction Stop | Select-Object DeviceId,FriendlyName,MediaType,HealthStatus,OperationalStatus,Size); " +
            "$r = @(); try { $r = @(Get-PhysicalDisk | Get-StorageReliabilityCounter -ErrorAction Stop | Select-Object DeviceId,Temperature,Wear,ReadErrorsTotal,ReadErrorsUncorrected,WriteErrorsUncorrected,PowerOnHours) } catch { }; " +
            "ConvertTo-Json -InputObject @{ Disks = $d; Reliability = $r } -Depth 4",
            ct, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        // The output goes to the parser whether or not the PowerShell run succeeded.
        readings.AddRange(WindowsTrendReadings.Disks(PhysicalDiskParser.Parse(disks.StdOut)));

        IReadOnlyList<BatteryHealth> batteries = await HealthModule.ReadBatteryReportAsync(
            _commands, _configDir, null, ct).ConfigureAwait(false);
        // Battery readings are appended last, one conversion per battery returned by the report.
        readings.AddRange(WindowsTrendReadings.Batteries(batteries));

        return readings;
    }

    /// <summary>Sabit birimler (CIM DriveType=3; Windows sürücü sınıfı 3).</summary>
    public static IReadOnlyList<VolumeInfo> FixedVolumes()
    {
        var list = new List<VolumeInfo>();
        System.IO.DriveInfo[] drives;
        try
        {
            drives = System.IO.DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return list;
        }

        foreach (System.IO.DriveInfo drive in drives)
        {
            try
            {
                // Unlike the system-info drive list, this also skips drives reporting zero or
                // negative total size.
                if (drive.DriveType != System.IO.DriveType.Fixed || !drive.IsReady || drive.TotalSize <= 0)
                    continue;
                // An unlabeled drive is named with the localized "Yerel Disk" text rather than its
                // letter.
                string display = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? L.T("Yerel Disk") : drive.VolumeLabel;
                list.Add(new VolumeInfo(display, drive.Name, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
            }
        }

        return list;
    }
}
