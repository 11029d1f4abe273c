namespace Vallevan.Core.Hardware;

/// <summary>
/// Battery facts. Capacities are given in the unit named by
/// <see cref="CapacityUnit"/> (default "mWh").
/// </summary>
public sealed record BatteryInfo
{
    public string Name { get; init; } = "";
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? Technology { get; init; }
    public long? DesignCapacity { get; init; }
    public long? FullCapacity { get; init; }
    public string CapacityUnit { get; init; } = "mWh";
    public int? CycleCount { get; init; }
    public int? ChargePercent { get; init; }
    public string? Status { get; init; }
    public int? ChargeLimitPercent { get; init; }

    /// <summary>0–100% — true capacity vs design. 100% = like-new cell.</summary>
    public int? HealthPercent
    {
        get
        {
            // Both capacities must be known and positive; otherwise health is unknown rather than
            // zero, which also avoids dividing by zero.
            if (DesignCapacity is not > 0 || FullCapacity is not > 0) return null;
            // Clamped because a full capacity above design would exceed 100. Example: 45000 of
            // 50000 mWh gives 90.
            return (int)Math.Clamp(Math.Round(100.0 * FullCapacity.Value / DesignCapacity.Value), 0, 100);
        }
    }

    /// <summary>
    /// Null whenever health is null; 90% health gives 10% wear.
    /// </summary>
    public int? WearPercent => HealthPercent is { } h ? 100 - h : null;
}
