using Vallevan.Core.Modules;

namespace Vallevan.Core.Trends;

/// <summary>
/// The reading both the report viewer and the warnings service present:
/// the severity that the rest of the product treats with, what is wrong and what
/// changed since the last recorded scan.
/// </summary>
/// <remarks>
/// Only the drive's model and its size label appear here; its serial number never
/// does.
/// </remarks>
public sealed record SmartAssessment(
    Severity Severity,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Increases,
    string Summary,
    string ManualSteps);
