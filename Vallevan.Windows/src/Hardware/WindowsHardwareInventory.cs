/*
 * Builds a hardware inventory from one PowerShell round trip, then fills the operating-system
 * details from the registry. ReadAsync runs the embedded CIM script in its one-line form and
 * parses the JSON it prints. When parsing yields nothing, it substitutes an inventory holding only
 * a read time and an error note. In either case the OS section then passes through Enrich. Enrich
 * reads build, release, firmware, Secure Boot and product-name values through the injected
 * IRegistry and overlays them on what the script reported.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Hardware;

/// <summary>
/// <see cref="IHardwareInventoryProvider"/> over one PowerShell round trip, completed with registry reads the CIM
/// classes don't carry (display version, build revision, firmware mode, UEFI Secure Boot).
///
/// WMI rather than WinRT: the same source `msinfo32` renders. The result comes back as one
/// `ConvertTo-Json -Compress` document.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsHardwareInventory : IHardwareInventoryProvider
{
    /// <remarks>
    /// Each query runs inside its own <c>Q</c> guard, so a class that is missing (older Windows, some VMs) costs that
    /// one section and not all of them.
    /// </remarks>
    public const string Script = """
        $ErrorActionPreference = 'SilentlyContinue'
        function Q([scriptblock]$b) { try { & $b } catch { $null } }
        function D($d) { if ($d) { ([datetime]$d).ToString('yyyy-MM-ddTHH:mm:ss') } }
        function L($c) { if ($c -and [int][char]$c -ne 0) { [string]$c } }
        $st = 'root/Microsoft/Windows/Storage'
        $r = [ordered]@{}
        $r.Os = Q { Get-CimInstance Win32_OperatingSystem | Select-Object Caption,Version,BuildNumber,CSName,TotalVisibleMemorySize,FreePhysicalMemory,@{n='InstallDate';e={D $_.InstallDate}},@{n='LastBoot';e={D $_.LastBootUpTime}} }
        $r.Cs = Q { Get-CimInstance Win32_ComputerSystem | Select-Object Manufacturer,Model,TotalPhysicalMemory,HypervisorPresent }
        $r.Cpu = Q { Get-CimInstance Win32_Processor | Select-Object Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,Architecture,VirtualizationFirmwareEnabled,VMMonitorModeExtensions,L2CacheSize,L3CacheSize }
        $r.Mem = Q { Get-CimInstance Win32_PhysicalMemory | Select-Object DeviceLocator,BankLabel,Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,SMBIOSMemoryType }
        $r.MemArray = Q { Get-CimInstance Win32_PhysicalMemoryArray | Select-Object MemoryDevices }
        $r.Gpu = Q { Get-CimInstance Win32_VideoController | Select-Object Name,AdapterCompatibility,DriverVersion,AdapterRAM,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate,@{n='DriverDate';e={D $_.DriverDate}} }
        $r.Vram = Q { Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0*' | Select-Object DriverDesc,@{n='Bytes';e={ $v = $_.'HardwareInformation.qwMemorySize'; if ($v -is [long] -or $v -is [int] -or $v -is [uint64]) { [int64]$v } }} }
        $r.Board = Q { Get-CimInstance Win32_BaseBoard | Select-Object Manufacturer,Product,Version }
        $r.Bios = Q { Get-CimInstance Win32_BIOS | Select-Object Manufacturer,SMBIOSBIOSVersion,@{n='ReleaseDate';e={D $_.ReleaseDate}} }
        $r.Enclosure = Q { Get-CimInstance Win32_SystemEnclosure | Select-Object ChassisTypes }
        $r.Disks = Q { Get-CimInstance -Namespace $st -ClassName MSFT_PhysicalDisk | Select-Object DeviceId,FriendlyName,Model,MediaType,BusType,Size,HealthStatus }
        $r.Parts = Q { Get-CimInstance -Namespace $st -ClassName MSFT_Partition | Select-Object DiskNumber,PartitionNumber,Size,@{n='Letter';e={L $_.DriveLetter}} }
        $r.Vols = Q { Get-CimInstance -Namespace $st -ClassName MSFT_Volume | Select-Object FileSystem,FileSystemLabel,@{n='Letter';e={L $_.DriveLetter}} }
        $r.Net = Q { Get-CimInstance Win32_NetworkAdapter -Filter 'PhysicalAdapter=True' | Select-Object Index,Name,NetConnectionID,MACAddress,Speed,NetConnectionStatus,PNPDeviceID }
        $r.NetCfg = Q { Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' | Select-Object Index,IPAddress }
        $r.Battery = Q { Get-CimInstance Win32_Battery | Select-Object Name,EstimatedChargeRemaining,BatteryStatus,Chemistry }
        $r.BatteryStatic = Q { Get-CimInstance -Namespace root/WMI -ClassName BatteryStaticData | Select-Object InstanceName,DesignedCapacity,ManufactureName,DeviceName }
        $r.BatteryFull = Q { Get-CimInstance -Namespace root/WMI -ClassName BatteryFullChargedCapacity | Select-Object InstanceName,FullChargedCapacity }
        $r.BatteryCycle = Q { Get-CimInstance -Namespace root/WMI -ClassName BatteryCycleCount | Select-Object InstanceName,CycleCount }
        $r.MonitorId = Q { Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorID | Select-Object InstanceName,@{n='Name';e={ -join ($_.UserFriendlyName | Where-Object { $_ -ne 0 } | ForEach-Object { [char]$_ }) }},@{n='Maker';e={ -join ($_.ManufacturerName | Where-Object { $_ -ne 0 } | ForEach-Object { [char]$_ }) }} }
        $r.MonitorModes = Q { Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorListedSupportedSourceModes | ForEach-Object { $p = $_.MonitorSourceModes[$_.PreferredMonitorSourceModeIndex]; [pscustomobject]@{ InstanceName = $_.InstanceName; Width = $p.HorizontalActivePixels; Height = $p.VerticalActivePixels; RefreshNum = $p.VerticalRefreshRateNumerator; RefreshDen = $p.VerticalRefreshRateDenominator } } }
        $r.MonitorSize = Q { Get-CimInstance -Namespace root/WMI -ClassName WmiMonitorBasicDisplayParams | Select-Object InstanceName,MaxHorizontalImageSize,MaxVerticalImageSize }
        $r.FirmwareType = $env:firmware_type
        $r | ConvertTo-Json -Depth 5 -Compress
        """;

    /// <summary>
    /// Supplies DisplayVersion or ReleaseId, CurrentBuild, UBR and ProductName to Enrich; all three
    /// keys here are read under the local-machine root.
    /// </summary>
    private const string CurrentVersionKey = @"Software\Microsoft\Windows NT\CurrentVersion";
    /// <summary>
    /// Read only for PEFirmwareType, and only when the script left the firmware mode unknown.
    /// </summary>
    private const string ControlKey = @"SYSTEM\CurrentControlSet\Control";
    private const string SecureBootStateKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";

    /// <summary>
    /// Handed to PowerShellRunner for the script run; the registry field below is used only by
    /// Enrich.
    /// </summary>
    private readonly CommandRunner _commands;
    private readonly IRegistry _registry;

    public WindowsHardwareInventory(CommandRunner commands, IRegistry registry)
    {
        _commands = commands;
        _registry = registry;
    }

    /// <summary>
    /// Runs the script, parses or falls back, then enriches the OS section, in that order.
    /// </summary>
    public async Task<HardwareInventory> ReadAsync(CancellationToken ct)
    {
        // The joined one-line form is sent, not the multi-line Script, under a 90-second limit for
        // the whole script.
        var result = await PowerShellRunner.RunAsync(_commands, OneLineScript, ct, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        // Taken after the command returns, so the parsed inventory and the fallback share the same
        // read time.
        var observedAt = DateTimeOffset.Now;

        // A null parse produces a fallback that still carries ReadAt plus one note quoting the
        // runner's error summary.
        var parsed = HardwareInventoryParser.Parse(result.StdOut, observedAt) ?? new HardwareInventory
        {
            ReadAt = observedAt,
            Notes = [L.T($"Donanım bilgisi okunamadı (PowerShell / CIM): {result.ErrorSummary}")],
        };

        // Enrich runs on both paths, and `with` replaces only Os while keeping every other section
        // as parsed.
        return parsed with { Os = Enrich(parsed.Os) };
    }

    /// <summary>The script joined onto one line, its lines separated by semicolons.</summary>
    public static string OneLineScript =>
        string.Join("; ", Script.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <remarks>
    /// The CIM OS class carries no build revision, so the registry is the source; and the Windows 10 mislabel is
    /// repaired here rather than in the parser, because the parser has no registry.
    /// </remarks>
    private OsInfo Enrich(OsInfo os)
    {
        // DisplayVersion is preferred and ReleaseId is the fallback; if both are missing, release
        // is null and interpolates as empty text.
        var release = _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "DisplayVersion")
                      ?? _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "ReleaseId");
        var build = _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "CurrentBuild");
        var ubr = _registry.GetInt32(RegistryRoot.LocalMachine, CurrentVersionKey, "UBR");
        // Example: CurrentBuild "22631" with UBR 4317 gives "22631.4317", and a missing UBR leaves
        // "22631". The revision is formatted with the invariant culture.
        var fullBuild = build + (ubr is { } u ? $".{u.ToString(CultureInfo.InvariantCulture)}" : "");

        // The version is rebuilt only when CurrentBuild exists; otherwise the script's version
        // stands. Trim drops the leading space that a null release leaves, as in " (yapı
        // 22631.4317)".
        var version = build is not null
            ? L.T($"{release} (yapı {fullBuild})").Trim()
            : os.Version;

        // The registry integer goes to HardwareInventoryParser.Firmware as invariant text, and a
        // missing value passes null; a known mode from the script is kept.
        var firmware = os.Firmware == FirmwareMode.Unknown
            ? HardwareInventoryParser.Firmware(_registry.GetInt32(RegistryRoot.LocalMachine, ControlKey, "PEFirmwareType")?.ToString(CultureInfo.InvariantCulture))
            : os.Firmware;

        // 0 maps to false and 1 to true; a missing value or any other number maps to null, meaning
        // unknown.
        var secureBoot = _registry.GetInt32(RegistryRoot.LocalMachine, SecureBootStateKey, "UEFISecureBootEnabled") switch
        {
            0 => (bool?)false,
            1 => true,
            _ => null,
        };

        // A script name other than empty or a bare "Windows" is kept; otherwise ProductName is
        // used, and "Windows" is the last resort.
        var name = !string.IsNullOrEmpty(os.Name) && os.Name != "Windows"
            ? os.Name
            : _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "ProductName") ?? "Windows";

        // Windows 11 can still report itself as "Windows 10"; the build number decides.
        if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var buildNumber) && buildNumber >= 22_000 && name.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
            name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);

        // Architecture always comes from RuntimeInformation, replacing any parsed value. Hostname
        // and uptime only fill gaps, with uptime taken as milliseconds since boot via TickCount64.
        // SecureBoot is forced to null under BIOS firmware, whatever the registry said.
        return os with
        {
            Name = name,
            Version = version,
            Architecture = HardwareText.Architecture(RuntimeInformation.OSArchitecture),
            Hostname = os.Hostname ?? Environment.MachineName,
            Uptime = os.Uptime ?? TimeSpan.FromMilliseconds(Environment.TickCount64),
            Firmware = firmware,
            SecureBoot = firmware == FirmwareMode.Bios ? null : secureBoot,
        };
    }
}
