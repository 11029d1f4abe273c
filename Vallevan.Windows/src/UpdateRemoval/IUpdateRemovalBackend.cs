using Vallevan.Core.Platform;

namespace Vallevan.Windows.UpdateRemoval;

// The seam between the update removal module and the things it cannot test
// directly: wusa and dism are Windows' own.
public interface IUpdateRemovalBackend
{
    // Everything the system knows about as an update, once, so that looking an
    // update up among them is not a launch per update.
    public Task<CommandResult> ListAsync(CancellationToken ct);


    /// <summary>
    /// Arguments go through as given; the result carries the tool's own output and exit code.
    /// </summary>
    public Task<CommandResult> RunWusaAsync(
        IReadOnlyList<string> args,
        CancellationToken ct);

    public Task<CommandResult> RunDismAsync(
        IReadOnlyList<string> args,
        CancellationToken ct);

    // Whether the system has a reboot pending.
    public bool RebootPending();
}
