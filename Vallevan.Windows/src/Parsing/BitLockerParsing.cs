using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// BitLocker volume state parsed from PowerShell's <c>Get-BitLockerVolume</c> output.
/// </summary>
public sealed record BitLockerVolumeInfo(
    string                          VolumeStatus,
    string                          ProtectionStatus,
    double?                         EncryptionPercentage,
    IReadOnlyList<BitLockerProtector> Protectors)
{
    /// <summary>True when the volume is encrypted or being encrypted.</summary>
    public bool IsEncrypted =>
        VolumeStatus.Length > 0
        && !VolumeStatus.Equals("FullyDecrypted", StringComparison.OrdinalIgnoreCase)
        && !VolumeStatus.StartsWith("Decryption", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any status beginning with "Decryption" counts as decrypting. IsEncrypted excludes the same
    /// prefix, so a volume is never reported as both encrypting and decrypting.
    /// </summary>
    public bool IsDecrypting => VolumeStatus.StartsWith("Decryption", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The script casts ProtectionStatus with [string], which normally gives the enum name ("On").
    /// The "1" branch also accepts the status when it arrives as its numeric code.
    /// </summary>
    public bool ProtectionOn =>
        ProtectionStatus.Equals("On", StringComparison.OrdinalIgnoreCase) || ProtectionStatus == "1";

    /// <summary>
    /// Matches on each protector's own flag rather than on TypeName, so localized display text
    /// never affects this check.
    /// </summary>
    public bool HasRecoveryPassword => Protectors.Any(p => p.IsRecoveryPassword);

    /// <summary>Compact identity of the protector set.</summary>
    public string Fingerprint
    {
        // Recomputed on every read; the hash runs each time the property is accessed.
        get
        {
            // Lines are upper-cased and sorted ordinally before joining, so the same protector set
            // yields the same fingerprint regardless of enumeration order or letter case. An empty
            // set hashes the empty string.
            var payload = string.Join('|',
                Protectors.Select(p => $"{p.Type}:{p.Id}".ToUpperInvariant()).Order(StringComparer.Ordinal));
            // Only the first 8 hex characters (32 bits) of the SHA-256 digest are kept, then
            // lower-cased. This is a short display identity that changes when a protector is
            // added, removed or replaced; it is not a collision-proof key.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))[..8].ToLowerInvariant();
        }
    }

    /// <summary>Comma-joined distinct human-readable protector list for evidence/output.</summary>
    public string ProtectorSummary =>
        Protectors.Count == 0
            ? L.T("koruyucu yok")
            : string.Join(", ", Protectors.Select(p => TypeName(p.Type)).Distinct());

    /// <summary>Human-readable protector type. Name or numeric code in, localized text out;
    /// unknown values pass through unchanged.</summary>
    public static string TypeName(string type) => type.ToLowerInvariant() switch
    {
        "tpm" or "1"                           => "TPM",
        "externalkey" or "2"                   => L.T("başlangıç anahtarı (USB)"),
        "recoverypassword" or "numericalpassword" or "3" => L.T("kurtarma parolası"),
        "tpmpin" or "4"                        => "TPM + PIN",
        "tpmstartupkey" or "5"                 => L.T("TPM + başlangıç anahtarı"),
        "tpmpinstartupkey" or "6"              => L.T("TPM + PIN + başlangıç anahtarı"),
        "publickey" or "7"                     => L.T("ortak anahtar"),
        "password" or "8"                      => L.T("parola"),
        "tpmnetworkkey"                        => L.T("TPM + ağ anahtarı"),
        "adaccountorgroup"                     => L.T("AD hesabı / grubu"),
        _                                      => type,
    };
}

/// <summary>
/// Evidence gathered at runtime by the <see cref="SecurityScripts.Extras"/> script
/// (plus <see cref="SecurityScripts.Windows10Extras"/> on Windows 10).
/// Individual values may legitimately be null (failed/unavailable query) → unknown.
/// </summary>
public sealed record SecurityExtras
{
    /// <summary>Defender PUA protection mode (0 disabled / 1 block / 2 audit); null = unavailable.</summary>
    public int? PuaProtection { get; init; }

    /// <summary>Defender Controlled Folder Access (0/1/2); null = unavailable.</summary>
    public int? ControlledFolderAccess { get; init; }

    /// <summary>Device Guard VirtualizationBasedSecurityStatus: 0 off / 1 enabled-not-running / 2 running; null = unavailable.</summary>
    public int? VbsStatus { get; init; }

    /// <summary>Running Device Guard security service IDs; null = query failed.</summary>
    public IReadOnlyList<int>? SecurityServicesRunning { get; init; }

    /// <summary>Configured (not necessarily running) Device Guard security service IDs; null = query failed.</summary>
    public IReadOnlyList<int>? SecurityServicesConfigured { get; init; }

    /// <summary>True when a Wininit event 12 (LSASS ran as PPL) falls after the last boot;
    /// false = none since boot; null = unknown (query failed).</summary>
    public bool? LsaPplSinceBoot { get; init; }

    /// <summary>OS-drive BitLocker state; null = query failed.</summary>
    public BitLockerVolumeInfo? BitLocker { get; init; }

    /// <summary>Whether the live Secure Boot signature database (db) carries the
    /// "Windows UEFI CA 2023" certificate; null = unknown (no Secure Boot / query failed).</summary>
    public bool? DbHasWindowsUefiCa2023 { get; init; }

    /// <summary>Whether the live KEK variable carries the 2023 "KEK 2K CA 2023" certificate;
    /// null = unknown.</summary>
    public bool? KekHas2023 { get; init; }

    /// <summary>TPM presence; null = query failed (unknown).</summary>
    public bool? TpmPresent { get; init; }

    /// <summary>TPM spec version text (e.g. "2.0"); null/empty = absent.</summary>
    public string? TpmSpecVersion { get; init; }

    /// <summary>Total installed RAM in bytes; null/0 = unknown.</summary>
    public long? MemoryBytes { get; init; }

    /// <summary>OS disk size in bytes; null/0 = unknown.</summary>
    public long? SystemDiskBytes { get; init; }

    /// <summary>Extended-security-updates license present; null = unknown (query failed).</summary>
    public bool? EsuLicensed { get; init; }

    /// <summary>Convenience: HVCI running (service ID 2 in <see cref="SecurityServicesRunning"/>);
    /// null when the running-services query failed.</summary>
    public bool? HvciRunning =>
        SecurityServicesRunning is { } s ? s.Contains(2) : null;
}

/// <summary>PowerShell read-only query scripts.</summary>
public static class SecurityScripts
{
    /// <summary>
    /// Defender preferences + Device Guard state + LSA protection since boot +
    /// BitLocker + Secure Boot db/KEK certificates. Each is isolated
    /// (SilentlyContinue + try/catch) so a missing cmdlet/module yields null and that
    /// check degrades.
    /// </summary>
    public const string Extras =
        "$ErrorActionPreference = 'SilentlyContinue'\n" +
        "function Q([scriptblock]$b) { try { & $b } catch { $null } }\n" +
        "$r = [ordered]@{}\n" +
        "$r.Mp = Q { Get-MpPreference -ErrorAction Stop | Select-Object @{n='Pua';e={[int]$_.PUAProtection}},@{n='Cfa';e={[int]$_.EnableControlledFolderAccess}} }\n" +
        "$r.DeviceGuard = Q { Get-CimInstance -Namespace root/Microsoft/Windows/DeviceGuard -ClassName Win32_DeviceGuard -ErrorAction Stop | Select-Object @{n='Vbs';e={[int]$_.VirtualizationBasedSecurityStatus}},@{n='Running';e={@($_.SecurityServicesRunning | ForEach-Object { [int]$_ })}},@{n='Configured';e={@($_.SecurityServicesConfigured | ForEach-Object { [int]$_ })}} }\n" +
        "$r.LsaPpl = Q { $boot = (Get-CimInstance Win32_OperatingSystem -ErrorAction Stop).LastBootUpTime; try { [bool](Get-WinEvent -FilterHashtable @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-Wininit'; Id = 12; StartTime = $boot } -MaxEvents 1 -ErrorAction Stop) } catch { if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { $false } else { $null } } }\n" +
        "$r.BitLocker = Q { $v = Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop; [ordered]@{ VolumeStatus = [string]$v.VolumeStatus; ProtectionStatus = [string]$v.ProtectionStatus; EncryptionPercentage = [double]$v.EncryptionPercentage; Protectors = @($v.KeyProtector | ForEach-Object { [ordered]@{ Id = [string]$_.KeyProtectorId; Type = [string]$_.KeyProtectorType } }) } }\n" +
        // Live Secure Boot db/KEK certificate-name checks
        "$r.Db2023 = Q { [System.Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI -Name db -ErrorAction Stop).Bytes) -match 'Windows UEFI CA 2023' }\n" +
        "$r.Kek2023 = Q { [System.Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI -Name KEK -ErrorAction Stop).Bytes) -match 'KEK 2K CA 2023' }";

    /// <summary>Windows-10-only evidence appended to <see cref="Extras"/>: TPM,
    /// RAM + OS-disk size and the ESU license.</summary>
    public const string Windows10Extras =
        "$r.Tpm = Q { $t = Get-CimInstance -Namespace root/cimv2/Security/MicrosoftTpm -ClassName Win32_Tpm -ErrorAction Stop; if ($t) { [ordered]@{ Present = $true; SpecVersion = [string]$t.SpecVersion } } else { [ordered]@{ Present = $false; SpecVersion = '' } } }\n" +
        "$r.MemoryBytes = Q { [int64](Get-CimInstance Win32_PhysicalMemory -ErrorAction Stop | Measure-Object -Property Capacity -Sum).Sum }\n" +
        "$r.SystemDiskBytes = Q { [int64](Get-Partition -DriveLetter $env:SystemDrive.Substring(0,1) -ErrorAction Stop | Get-Disk -ErrorAction Stop).Size }\n" +
        "$r.Esu = Q { [bool](Get-CimInstance SoftwareLicensingProduct -Filter 'PartialProductKey IS NOT NULL' -ErrorAction Stop | Where-Object { $_.LicenseStatus -eq 1 -and ($_.Name -match 'ESU' -or $_.Description -match 'ESU') }) }";

    /// <summary>OS-drive BitLocker recovery passwords as JSON.</summary>
    public const string RecoveryPasswords =
        "$v = Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop; ConvertTo-Json -InputObject @($v.KeyProtector | Where-Object { [string]$_.KeyProtectorType -eq 'RecoveryPassword' } | ForEach-Object { [ordered]@{ Id = [string]$_.KeyProtectorId; RecoveryPassword = [string]$_.RecoveryPassword } }) -Depth 3";

    /// <summary>The extras script as executed (newlines → "; "), ending in one JSON line.</summary>
    public static string ExtrasOneLine(bool windows10) =>
        OneLine(Extras + (windows10 ? "\n" + Windows10Extras : "") +
                "\n" + Output);

    /// <summary>
    /// Depth 5 covers the deepest nesting the scripts build (BitLocker → Protectors → each
    /// protector's fields). Compress keeps the result on one line, which ExtrasOneLine's summary
    /// promises as the final output.
    /// </summary>
    private const string Output = "$r | ConvertTo-Json -Depth 5 -Compress";

    /// <summary>Integer read of one MpPreference property (null on any failure).</summary>
    public static string ReadPreference(string name) =>
        "(Get-MpPreference -ErrorAction Stop)." + name + " -as [int]";

    /// <summary>Collapse a multi-line script into a single ";"-joined command line.</summary>
    public static string OneLine(string script) =>
        string.Join("; ", script.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
