/*
 * Holds a program's id, display name, publisher, version and install location, copied from an
 * InstalledProgram by From, plus an Updated flag that defaults to false.
 */
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

public sealed record LoggedProgram(
    string Id,
    string DisplayName,
    string? Publisher,
    string? Version,
    string? InstallLocation,
    bool Updated = false)
{
    public static LoggedProgram From(InstalledProgram p, bool updated = false) =>
        new(p.Id, p.DisplayName, p.Publisher, p.Version, p.InstallLocation, updated);
}
