namespace Vallevan.Windows.Rules;

/// <summary>
/// A fix button. Every action the viewers offer is one of these values.
/// </summary>
/// <param name="OpenTarget">Folder to reveal in Explorer; null when there is none.</param>
public sealed record HealthAction(
    string Id,
    string Label,
    string? OpenTarget = null,
    bool RequiresElevation = false,
    // Running the action records a result the next scan shows (an analysis), not a change.
    bool ProvidesResult = false);
