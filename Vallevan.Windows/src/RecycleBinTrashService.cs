using System.IO;
using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows;

/// <summary>
/// Sends paths to the Windows Recycle Bin (reversible).
/// Falls back to false so callers can warn before any permanent delete.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RecycleBinTrashService : ITrashService
{
    /// <summary>
    /// Always true: failures surface per call as a false result rather than as unavailability.
    /// </summary>
    public bool IsAvailable => true;

    public Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.Run(
            () =>
            {
                try
                {
                    // A path already gone counts as not trashed, so callers never take it for a
                    // moved item.
                    if (!File.Exists(path) && !Directory.Exists(path))
                    {
                        return false;
                    }

                    var full = Path.GetFullPath(path);
                    // Strips a trailing separator from folder paths but leaves a root like "C:\"
                    // (length 3) intact, where trimming would change its meaning.
                    if (full.Length > 3)
                    {
                        full = full.TrimEnd(Path.DirectorySeparatorChar);
                    }

                    // Zero from the shell call is taken as success only together with the
                    // existence checks below.
                    var result = Win32.MoveToRecycleBin(full, warnIfPermanent: false);
                    // Success only when the call reports it and the path is really gone.
                    return result == 0 && !File.Exists(full) && !Directory.Exists(full);
                }
                catch (Exception ex) when (ex
                    is IOException
                        or UnauthorizedAccessException
                        or DllNotFoundException
                        or EntryPointNotFoundException
                        or ArgumentException)
                {
                    return false;
                }
            },
            ct);
    }
}
