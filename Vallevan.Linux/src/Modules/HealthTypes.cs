/*
 * Immutable records describing health results: a fix id with optional target fields, a failed unit
 * with its user flag, and a desktop entry's name, file and Exec.
 */
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

public sealed record HealthFix(string FixId, string? Unit = null, bool User = false,
    string? Path = null, string? OpenCommand = null);

public sealed record FailedUnit(SystemdUnit Unit, bool User);

public sealed record BrokenDesktopEntry(string Name, string File, string Exec);
