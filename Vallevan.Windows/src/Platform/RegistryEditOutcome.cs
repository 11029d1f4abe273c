/*
 * Counts applied edits; Success holds exactly when Errors is empty.
 */
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

public sealed record RegistryEditOutcome(int Applied, IReadOnlyList<string> Errors)
{
    public bool Success => Errors.Count == 0;
}
