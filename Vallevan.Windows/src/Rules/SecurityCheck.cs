using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Tek bir güvenlik ayarının "o olmalı mı, değilse onardığımızda ne olur"
/// kaydı. <see cref="ToFinding"/> raporda listelenecek <see cref="Finding"/>'i üretir.
///
/// <c>ManualSteps</c> — yalnızca gösterim: otomatik düzeltilemeyen kural için
/// kullanıcının ne yapması gerektiği.
/// <c>AcknowledgeForDays</c> — bilinçli, zaman sınırlı "kabul et" seçeneği.
/// <c>AcknowledgeLabel</c> — kabul et düğmesinin alana özel etiketi.
/// <c>OffersRecoveryKeySave</c> — kurtarma anahtarını kaydetme seçeneği sunulur mu.
/// </summary>
public sealed record SecurityCheck(
    string Id,
    string Title,
    string Detail,
    Severity Severity,
    bool Passed,
    SecurityFix Fix = SecurityFix.None,
    string? OpenTarget = null,
    string? OpenLabel = null,
    bool RestartNeeded = false,
    bool SelectedByDefault = true,
    string? ManualSteps = null,
    int? AcknowledgeForDays = null,
    string? AcknowledgeLabel = null,
    bool AcknowledgeAsNoUpdate = false,
    bool OffersRecoveryKeySave = false,
    // False for fixes that run in the user's own session (no elevation prompt).
    bool NeedsAdmin = true)
{
    /// <summary>Ayar bir tıkla (güvenli şekilde) düzeltilebilir mi?</summary>
    public bool CanFix => Fix != SecurityFix.None;

    /// <summary>Otomatik uygulanabilir mi — SecurityRules.IsSafeToAutoApply'ın aynası.</summary>
    public bool SafeToAutoApply => SecurityRules.IsSafeToAutoApply(Fix);

    /// <summary>
    /// Raporda listelenecek Finding.
    /// </summary>
    public Finding ToFinding(string moduleId) => new()
    {
        Id = Id,
        ModuleId = moduleId,
        Group = Passed ? L.T("Sorunsuz") : Severity >= Severity.Medium ? L.T("Dikkat gerektirenler") : L.T("Bilgi"),
        Title = Title,
        Detail = RestartNeeded && !Passed
            ? Detail + " " + L.T("Onarımdan sonra yeniden başlatma gerekir.")
            : Detail,
        Severity = Severity,
        CanFix = CanFix,
        SelectedByDefault = CanFix && SelectedByDefault,
        RequiresElevation = CanFix && NeedsAdmin,
        SafeToAutoApply = CanFix && SafeToAutoApply,
        ManualSteps = ManualSteps,
        AcknowledgeForDays = AcknowledgeForDays,
        AcknowledgeLabel = AcknowledgeLabel,
        AcknowledgeAsNoUpdate = AcknowledgeAsNoUpdate,
        Payload = this,
    };
}
