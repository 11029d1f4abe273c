namespace Vallevan.Windows.InstallMonitor;

// Runs an installer as a child process.
//
// State
//
// No state is held and it must stay that way: both the install monitor and the
// update manager call into this without knowing of each other. Every call is
// complete in itself and hands back what it found.
//
// Parameters
//
// A command, a progress sink and a cancellation token.
//
// Outputs
//
// An InstallerRun.
public interface IInstallerRunner
{
    /// <summary>
    /// Each call stands alone, so two callers running installers do not share results.
    /// </summary>
    Task<InstallerRun> RunAsync(
        InstallerCommand command,
        IProgress<string> progress,
        CancellationToken ct);
}
