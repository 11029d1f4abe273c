/*
 * Lists one directory's entries per call for snapshot walks.
 */
namespace Vallevan.Windows.InstallMonitor;

public interface ISnapshotFileSystem
{
    // One directory's entries.
    IEnumerable<FsListing> List(string directory);
}
