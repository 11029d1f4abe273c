namespace Vallevan.Windows.Sensors;

/// <remarks>
/// Kapasiteler pil raporundaki birimle tutulur. Tasarım kapasitesi sıfır ya
/// da altındaysa veya tam şarj kapasitesi negatifse sağlık yüzdesi <c>null</c>.
/// </remarks>
public sealed record BatteryHealth(
    string Id,
    string Manufacturer,
    long DesignCapacity,
    long FullChargeCapacity,
    int? CycleCount)
{
    /// <summary>
    /// Tam şarj kapasitesi / tasarım kapasitesi, yüzde olarak; %100 ile
    /// sınırlanır.
    /// </summary>
    public double? HealthPercent =>
        DesignCapacity <= 0 || FullChargeCapacity < 0
            ? null
            : Math.Min(100.0, FullChargeCapacity * 100.0 / DesignCapacity);
}
