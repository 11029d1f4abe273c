/*
 * Declares one cancellable asynchronous read that returns the autostart entries as a
 * StartupInventory.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Startup;

/// <summary>Reads autostart entries.</summary>
public interface IStartupInventory
{
    Task<StartupInventory> ListStartupItemsAsync(CancellationToken ct);
}
