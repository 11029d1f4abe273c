namespace Vallevan.Linux.Native;

/// <summary>One row of systemctl list-units for a service unit.</summary>
public sealed record SystemdUnit(string Name, string Load, string Active, string Sub, string Description);

/// <summary>
/// One row of systemctl list-unit-files. Unlike list-units this covers units
/// that are installed but not currently loaded.
/// </summary>
public sealed record SystemdUnitFile(string Name, string State, string Preset);
