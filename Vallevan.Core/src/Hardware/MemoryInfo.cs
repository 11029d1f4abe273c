/*
 * Immutable records describing installed memory. MemoryInfo holds totals, a slot count and a
 * module list that starts empty, and derives used bytes from the total and available values.
 */
using System;
using System.Collections.Generic;

namespace Vallevan.Core.Hardware;

public sealed record MemoryInfo {
    public long TotalBytes { get; init; }
    public long? AvailableBytes { get; init; }
    /// <summary>
    /// Null unless AvailableBytes is set and TotalBytes is positive. The result is clamped at zero:
    /// Total 16 with Available 6 gives 10, while Total 8 with Available 10 gives 0.
    /// </summary>
    public long? UsedBytes => AvailableBytes is { } available && TotalBytes > 0
        ? Math.Max(0, TotalBytes - available)
        : null;
    public int? Slots { get; init; }
    public IReadOnlyList<MemoryModule> Modules { get; init; } = [];
    public string? ModulesNote { get; init; }
}

public sealed record MemoryModule {
    public string? Slot { get; init; }
    public long SizeBytes { get; init; }
    public int? SpeedMTs { get; init; }
    public string? Type { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
}
