namespace Vallevan.Windows.Rules;

public sealed partial record TrackingEnvironment
{
    /// <summary>A Copilot+ PC (NPU machine); only then do Click to Do and similar switches exist.</summary>
    public bool CopilotPlusPc { get; init; }
}
