/*
 * Declares one cancellable step that applies a downloaded update to a target, using a work
 * directory.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Update;

/// <summary>Applies a verified update.</summary>
public interface IUpdateInstaller
{
    Task InstallAsync(DownloadedUpdate update, UpdateTarget target, string workDirectory, CancellationToken ct);
}
