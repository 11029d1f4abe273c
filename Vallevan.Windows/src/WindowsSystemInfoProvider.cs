/*
 * Builds a SystemInfo snapshot on a thread-pool thread. OS name, version, build and CPU name come
 * from HKLM through the injected IRegistry, total memory comes from Win32, and host, user, cores,
 * uptime and architecture come from the runtime. Registry values are normalized first: ProductName
 * is corrected for Windows 11 builds, and the build gets its update revision appended. Only fixed,
 * ready drives are listed, and an unreadable drive is skipped rather than failing the whole
 * snapshot. The elevation check returns false on any error instead of throwing.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows;

/// <summary>
/// Sistem Bilgisi: kayıt defteri ve çalışma ortamından toplanan tanılama.
/// Okunamayan sürücüler atlanır, tüm ekranı düşürmez.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemInfoProvider : ISystemInfoProvider
{
    private const string CurrentVersionKey = @"Software\Microsoft\Windows NT\CurrentVersion";
    private const string CentralProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

    private readonly IRegistry _registry;

    public WindowsSystemInfoProvider(IRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// The token can only stop the task from starting; Collect itself does not observe cancellation
    /// once it runs.
    /// </summary>
    public Task<SystemInfo> GetAsync(CancellationToken ct)
        => Task.Run(Collect, ct);

    private SystemInfo Collect()
    {
        string os = _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "ProductName") ?? "Windows";
        // DisplayVersion is preferred, ReleaseId is the fallback, and an empty string is used when
        // both are missing.
        string displayVersion = _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "DisplayVersion")
                                ?? _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "ReleaseId")
                                ?? "";
        string build = _registry.GetString(RegistryRoot.LocalMachine, CurrentVersionKey, "CurrentBuild") ?? "";
        // UBR may be absent, in which case the revision is simply left off the build.
        int? ubr = _registry.GetInt32(RegistryRoot.LocalMachine, CurrentVersionKey, "UBR");

        // ProductName, Win11'de bile "Windows 10" bırakabilir; yapı ≥22000 ise düzelt
        int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out int buildNumber);
        // For example, ProductName "Windows 10 Pro" with CurrentBuild "22631" becomes "Windows 11
        // Pro"; an unparseable build leaves buildNumber at 0, so nothing changes.
        if (buildNumber >= 22000 && os.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
            os = os.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);

        // UBR (güncelleme revizyonu) tam yapı adına eklenir.
        string fullVersion = build + (ubr is int rev ? "." + rev.ToString(CultureInfo.InvariantCulture) : "");
        // For example, "23H2", build "22631" and UBR 4317 give "23H2 (yapı 22631.4317)". Trim
        // removes the leading space when displayVersion is empty, and with no build the version is
        // just displayVersion.
        var version = string.IsNullOrEmpty(build) ? displayVersion : L.T($"{displayVersion} (yapı {fullVersion})").Trim();

        string? cpu = _registry.GetString(RegistryRoot.LocalMachine, CentralProcessorKey, "ProcessorNameString")?.Trim();
        if (string.IsNullOrEmpty(cpu))
            cpu = L.T("Bilinmiyor");

        // When the memory query returns null, total memory is reported as 0.
        long total = Win32.GetMemoryStatus()?.TotalPhysical ?? 0;

        return new SystemInfo(
            OsName: os,
            OsVersion: version,
            Kernel: Environment.OSVersion.Version.ToString(),
            Hostname: Environment.MachineName,
            UserName: Environment.UserName,
            CpuModel: cpu,
            CpuCores: Environment.ProcessorCount,
            TotalMemoryBytes: total,
            Uptime: TimeSpan.FromMilliseconds(Environment.TickCount64),
            Volumes: ReadVolumes(),
            IsElevated: IsElevated(),
            Architecture: RuntimeInformation.OSArchitecture.ToString());
    }

    private static IReadOnlyList<VolumeInfo> ReadVolumes()
    {
        var list = new List<VolumeInfo>();
        System.IO.DriveInfo[] drives;
        try
        {
            drives = System.IO.DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // If the drive list itself cannot be read, the snapshot gets an empty volume list.
            return list;
        }

        foreach (System.IO.DriveInfo drive in drives)
        {
            try
            {
                // IsReady is tested before the label, format and size properties, which are only
                // read for ready drives.
                if (drive.DriveType != System.IO.DriveType.Fixed || !drive.IsReady)
                    continue;

                string letter = drive.Name.TrimEnd('\\');
                // An unlabeled drive shows just "C:", while a labeled one shows e.g. "Data (D:)".
                string display = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? letter
                    : $"{drive.VolumeLabel} ({letter})";
                list.Add(new VolumeInfo(display, drive.Name, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // okunamayan sürücü atlanır
            }
        }

        return list;
    }

    /// <summary>Süreç yönetici rolüyle (elevation) mı çalışıyor.</summary>
    public static bool IsElevated()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            // Any failure while reading the identity reports the process as not elevated.
            return false;
        }
    }
}
