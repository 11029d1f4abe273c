namespace Vallevan.Core.Update;

/// <summary>
/// Snapshot of a download in flight: which <see cref="Stage"/>, and bytes <see cref="Done"/> of
/// <see cref="Total"/>. <see cref="Fraction"/> is the completed share.
/// </summary>
public readonly record struct UpdateProgress(UpdateStage Stage, long Done, long Total)
{
    /// <summary>
    /// Completed fraction in [0, 1]; 0 when the total is unknown.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Done / Total, 0.0, 1.0);
}
