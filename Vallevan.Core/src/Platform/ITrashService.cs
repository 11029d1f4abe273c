using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Platform;

/// <summary>Moves a path (file or directory) to the OS Trash instead of deleting it.</summary>
public interface ITrashService
{
    /// <summary>
    /// When false, callers should not expect a path to be moved to the Trash.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Returns true if the path was moved to the Trash.</summary>
    Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct);
}
