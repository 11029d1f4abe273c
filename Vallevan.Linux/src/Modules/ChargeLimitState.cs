using Vallevan.Core.Platform.Elevation;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Bir dizüstü bataryasının sysfs şarj eşiği ile ikinci denetim yolu olan UPower’ın hâli.
/// </summary>
public sealed record ChargeLimitState
{
    /// <summary>sysfs dosyasındaki ad — yolun son parçası.</summary>
    public required string Battery { get; init; }

    /// <summary>..._charge_control_end_threshold; dosya yoksa ya da okunamıyorsa boş (null) — HİÇBİR zaman varsayım.</summary>
    public int? EndThreshold { get; init; }

    /// <summary>..._charge_control_start_threshold.</summary>
    public int? StartThreshold { get; init; }

    /// <summary>UPower bu bataryanın şarj sınırını destekliyor mu.</summary>
    public bool UPowerSupported { get; init; }

    /// <summary>
    /// These mirror UPower's own charge-limit values. Null means the value is not known.
    /// </summary>
    public bool? UPowerEnabled { get; init; }
    public int? UPowerStart { get; init; }
    public int? UPowerEnd { get; init; }

    /// <summary>sysfs’e DOĞRUDAN yazılabilir mi — bkz. <see cref="HelperPolicy.ChargeLimitBatteryNames"/>.</summary>
    public bool SysfsWritable => EndThreshold is not null
        && HelperPolicy.ChargeLimitBatteryNames.Contains(Battery);

    /// <summary>UPower nesne yolu; yalnız <see cref="UPowerSupported"/> doğruysa anlamlıdır.</summary>
    public string UPowerPath => ChargeLimitRules.UPowerPath(Battery);

    /// <summary>
    /// UPower takes precedence whenever it supports this battery, even if direct sysfs writing is
    /// also possible.
    /// </summary>
    public bool PrefersUPower => UPowerSupported;
}
