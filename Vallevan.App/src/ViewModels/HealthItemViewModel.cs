/*
 * Wraps one HealthBlocker as a display row for the health screen. The constructor copies the
 * module, title, instruction and severity texts once. The acknowledgement properties read the
 * blocker again on every access. The three commands do no work of their own: they pass the module
 * id or the row itself to callbacks supplied by the owning screen, and Acknowledge and Recount do
 * nothing when their callback was not given.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using CommunityToolkit.Mvvm.Input;

namespace Vallevan.App.ViewModels;

/// <summary>Sağlık ekranındaki bir bulgu/engel satırı.</summary>
public sealed partial class HealthItemViewModel
{
    /// <summary>
    /// Required callback that receives the module id when the row's Open command runs.
    /// </summary>
    private readonly Action<string> _openModule;
    /// <summary>
    /// Optional callbacks that receive this row; when null, the matching command silently does
    /// nothing.
    /// </summary>
    private readonly Action<HealthItemViewModel>? _acknowledge;
    private readonly Action<HealthItemViewModel>? _recount;

    public HealthItemViewModel(HealthBlocker blocker, Action<string> openModule,
        Action<HealthItemViewModel>? acknowledge = null,
        Action<HealthItemViewModel>? recount = null)
    {
        _openModule = openModule;
        _acknowledge = acknowledge;
        _recount = recount;
        Blocker = blocker;
        ModuleId = blocker.Module.Id;
        ModuleName = blocker.Module.Name;
        Title = blocker.Finding.Title;
        // Manual fixes show the blocker's own instructions. Other kinds show the finding's detail,
        // or an empty string when that detail is null.
        Instructions = blocker.Kind == HealthFixKind.Manual
            ? blocker.Instructions
            : blocker.Finding.Detail ?? "";
        // Any severity other than High, Medium or Low falls through to the "Bilgi" label.
        SeverityText = blocker.Finding.Severity switch
        {
            Severity.High => L.T("Yüksek"),
            Severity.Medium => L.T("Orta"),
            Severity.Low => L.T("Düşük"),
            _ => L.T("Bilgi"),
        };
        Kind = blocker.Kind;
    }

    public HealthBlocker Blocker { get; }
    public string ModuleId { get; }
    public string ModuleName { get; }
    public string Title { get; }
    public string Instructions { get; }
    public string SeverityText { get; }
    public HealthFixKind Kind { get; }

    /// <summary>Atanırsa satır, "Anlat" paneliyle açılabilen bir satır olur.
    /// null ise salt metin.</summary>
    public ExplanationViewModel? Explanation { get; init; }

    public bool HasExplanation => Explanation != null;

    /// <summary>Ekran okuyucu için tek satır özet.</summary>
    public string AccessibleSummary => $"{ModuleName} · {SeverityText} · {KindLabel}";

    public bool IsAutomatic => Kind == HealthFixKind.Automatic;
    public bool IsConfirm => Kind == HealthFixKind.NeedsConfirmation;
    public bool IsManual => Kind == HealthFixKind.Manual;

    /// <summary>
    /// Automatic and NeedsConfirmation get their own labels; every other kind is described as
    /// manual.
    /// </summary>
    public string KindLabel => Kind switch
    {
        HealthFixKind.Automatic => L.T("Otomatik düzeltilir"),
        HealthFixKind.NeedsConfirmation => L.T("Onayınla düzeltilir (kapatma / silme)"),
        _ => L.T("Elle yapılmalı"),
    };

    /// <summary>
    /// Read from the blocker on each access rather than copied in the constructor.
    /// </summary>
    public bool IsAcknowledged => Blocker.IsAcknowledged;

    /// <summary>
    /// The button is offered only when HealthAcknowledgement allows it for this blocker and the
    /// blocker is not already acknowledged.
    /// </summary>
    public bool CanAcknowledge => HealthAcknowledgement.CanAcknowledge(Blocker) && !IsAcknowledged;

    public string AcknowledgeLabel => HealthAcknowledgement.ButtonLabel(Blocker.Finding);

    public string AcknowledgeHint => HealthAcknowledgement.Hint(Blocker.Finding);

    /// <summary>
    /// Empty when the blocker carries no acknowledgement.
    /// </summary>
    public string AcknowledgedUntilText => Blocker.Acknowledgement?.UntilText ?? "";

    [RelayCommand]
    private void Open() => _openModule(ModuleId);

    [RelayCommand]
    private void Acknowledge() => _acknowledge?.Invoke(this);

    [RelayCommand]
    private void Recount() => _recount?.Invoke(this);
}
