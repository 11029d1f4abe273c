using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>Read-only snapshot of the host. No mutation here — Actions own that.</summary>
public sealed record SecurityProbe
{
    /// <summary>
    /// Defaults to null despite the non-nullable type, so whoever builds the snapshot must always
    /// set this, along with Firewall, Extras and Upgrade.
    /// </summary>
    public DefenderStatus Defender { get; init; } = default!;
    /// <summary>
    /// Defaults to a single "unknown" entry rather than an empty list, so an unset snapshot isn't
    /// read as "no other antivirus installed".
    /// </summary>
    public IReadOnlyList<string> OtherAntivirus { get; init; } = ["unknown"];
    public FirewallProfiles Firewall { get; init; } = default!;
    public IReadOnlyList<int> FirewallAtRiskPorts { get; init; } = [];
    public UacState Uac { get; init; } = UacState.Unknown;
    public string SmartScreen { get; init; } = "unknown";          // enabled|disabled|require-admin|unknown
    public bool? RemoteDesktopEnabled { get; init; }               // null = unknown -> skip
    public AutoLogonState AutoLogon { get; init; } = AutoLogonState.Unknown;
    public BitLockerState BitLocker { get; init; } = BitLockerState.Indeterminate;
    public bool? SecureBootEnabled { get; init; }
    public bool? Smb1Enabled { get; init; }                        // null = unknown -> skip
    public ServiceStart? WindowsUpdateStart { get; init; }
    public int? Build { get; init; }
    public int? Ubr { get; init; }
    public string? ProductName { get; init; }
    public string? EditionId { get; init; }
    /// <summary>
    /// A plain bool, so an unset value reads as "no reboot pending" rather than unknown.
    /// </summary>
    public bool RebootPending { get; init; }
    /// <summary>
    /// Defaults to the local time when the snapshot is built, so time-based rules are judged
    /// against the moment of capture unless a caller sets another clock.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;
    public SecurityExtras Extras { get; init; } = default!;
    public bool? TamperProtected { get; init; }
    // info-only hardening fields
    public int? HvciEnabled { get; init; }              // Memory Integrity, null=skip
    public int? LsaRunAsPpl { get; init; }               // 1 or 2 = on, null=skip
    public int? VulnerableDriverBlocklist { get; init; } // null=skip
    public int? SmartAppControl { get; init; }           // 0..2, null=skip
    public string? SecureBootCa2023Status { get; init; }
    public UpgradeProbe Upgrade { get; init; } = default!;
    /// <summary>True once the user has just created a retrievable Microsoft Account BitLocker recovery key.</summary>
    public bool RecoveryKeyJustAdded { get; init; }
}
