namespace Vallevan.Core.GameMode;

/// <summary>Which steps turning game mode on takes; all on unless the user unticks them.</summary>
public sealed record GameModeOptions
{
    public bool SwitchPowerPlan { get; init; } = true;
    public bool StopServices { get; init; } = true;
    public bool TrimMemory { get; init; } = true;
}
