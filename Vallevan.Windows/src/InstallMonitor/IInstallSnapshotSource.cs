namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Takes the snapshots compared before and after an install.
/// </summary>
public interface IInstallSnapshotSource
{
    // Walks the machine as it is now, reporting which stage it is in.
    Task<InstallSnapshot> TakeAsync(
        InstallWatchScope scope,
        IProgress<string> progress,
        CancellationToken ct);
}
