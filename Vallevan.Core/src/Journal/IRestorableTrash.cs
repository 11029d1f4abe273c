/*
 * Finds a trashed item by its original path and move time, then restores it.
 */
namespace Vallevan.Core.Journal;

public interface IRestorableTrash
{
    TrashedItem Locate(string originalPath, DateTimeOffset movedAt);

    UndoResult Restore(TrashedItem item);
}
