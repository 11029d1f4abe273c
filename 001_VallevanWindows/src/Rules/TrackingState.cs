namespace Vallevan.Windows.Rules;

public enum TrackingState
{
    /// <summary>
    /// Reverted is the default value.
    /// </summary>
    Reverted,
    On,
    OffByVallevan,
    Off,
    // Names the rules use: turned back on after Vallevan turned it off, on as Windows ships it,
    // off without Vallevan.
    OnAgain = Reverted,
    Normal = On,
    OffByMachine = Off,
    OnDrifted = Reverted,
}
