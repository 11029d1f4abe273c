/*
 * Immutable record describing a processor. Model starts as an empty string, and most other values
 * are nullable, so an unset detail stays null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Vallevan.Core.Hardware;

public sealed record CpuInfo {
    public string Model { get; init; } = "";
    public string? Vendor { get; init; }
    public int? Cores { get; init; }
    public int? Threads { get; init; }
    public int? Sockets { get; init; }
    public double? BaseMHz { get; init; }
    public double? MaxMHz { get; init; }
    public string? Architecture { get; init; }
    public string Virtualization { get; init; }
    public string? Hypervisor { get; init; }
    /// <summary>
    /// Cache sizes are kept as text, not as numeric byte counts.
    /// </summary>
    public string? L2Cache { get; init; }
    public string? L3Cache { get; init; }
}
