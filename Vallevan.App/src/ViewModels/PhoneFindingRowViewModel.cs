using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

/// <summary>
/// One row in the phone page's list of findings: a warning or a suggestion.
/// </summary>
public sealed record PhoneFindingRowViewModel(bool IsWarning, string Title)
{
    /// <summary>"Öneri" or "Uyarı": the row's chip label.</summary>
    public string Badge => IsWarning ? L.T("Uyarı") : L.T("Öneri");
}
