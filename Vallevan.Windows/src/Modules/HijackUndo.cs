using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>What the host keeps (by finding id) so a fix can be undone in the same session:
/// the intent to reconstruct, plus the exact original line where the snapshot vouches for it.</summary>
public sealed record HijackUndo(HijackFix Fix, RegistryUndo? Registry = null, int HostsIndex = 0, string? HostsLine = null);

/// <summary>
/// A read of every installed driver together with whether that read timed out:
/// <see cref="TimedOut"/> travels with the drivers rather than hiding inside them. An empty
/// list with the flag clear is a genuine quiet system; the flag changes how that must be read.
/// </summary>
public sealed record DriverListRead(IReadOnlyList<PnpDriver> Drivers, bool TimedOut);
