/*
 * Immutable bundle of driver-related inputs for the rules; every list defaults to empty, and
 * Updates is the only member that can stay null.
 */
using System.Collections.Generic;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

public sealed record DriverProbe
{
    public IReadOnlyList<PnpDevice> ProblemDevices { get; init; } = [];
    public IReadOnlyList<PnpDriver> Drivers { get; init; } = [];
    public IReadOnlyList<DriverBackup> Backups { get; init; } = Array.Empty<DriverBackup>();
    public string BackupRoot { get; init; } = "";
    /// <summary>
    /// Defaults to the local clock when the record is created, so set it explicitly to get a fixed
    /// time.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;
    public DriverUpdateInput? Updates { get; init; }
    public RuntimeProbe Runtime { get; init; } = new();
    public bool WingetAvailable { get; init; } = false;
}
