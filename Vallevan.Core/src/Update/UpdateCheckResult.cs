using Vallevan.Core.Localization;

namespace Vallevan.Core.Update;

/// <summary>Outcome of an update check: the offered release when one is newer, or why the check failed.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateCandidate? Candidate = null, string? Reason = null)
{
    public string Summary => Status switch
    {
        UpdateCheckStatus.Available when Candidate is not null => L.T($"Yeni sürüm var: {Candidate.VersionText}"),
        UpdateCheckStatus.Failed => L.T($"Güncellemeler denetlenemedi: {Reason}"),
        _ => L.T("Vallevan güncel."),
    };
}
