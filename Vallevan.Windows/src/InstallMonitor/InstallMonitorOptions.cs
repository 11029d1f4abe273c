/*
 * Optional install-monitoring settings: a change journal, a module name, and a clock defaulting to
 * system time.
 */
using Vallevan.Core.Journal;

namespace Vallevan.Windows.InstallMonitor;

public sealed record InstallMonitorOptions
{
    public ChangeJournal? Journal { get; init; }

    public string ModuleName { get; init; } = "";

    public TimeProvider Time { get; init; } = TimeProvider.System;
}
