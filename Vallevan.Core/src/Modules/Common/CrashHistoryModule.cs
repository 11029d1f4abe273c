using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Reports what the machine's own logs say about recent trouble: blue screens, app crashes, hangs, and how
/// long the last boot took. This is a *reporter*, not a repairer or a cleaner. Read-only throughout:
/// nothing is changed here, and nothing is ever sent anywhere.
/// </summary>
public sealed class CrashHistoryModule : CareModuleBase
{
    /// <summary>
    /// Public constant so other code can look this module up without holding an instance; changing
    /// it changes the module's Id.
    /// </summary>
    public const string ModuleId = "crashes";

    private readonly ICrashHistoryProvider _provider;

    /// <summary>
    /// The provider does all log reading; this module only turns its report into findings.
    /// </summary>
    public CrashHistoryModule(ICrashHistoryProvider provider) => _provider = provider;

    public override string Id => ModuleId;
    public override string Name => L.T("Çökme ve Açılış Geçmişi");

    public override string Description => L.T(
        "Son 30 günün mavi ekranları (hata kodu ve sade Türkçe anlamı), çökme dökümleri, uygulama çökmeleri " +
        "ve açılış süreleri. Yalnızca okur; hiçbir şey değiştirilmez, hiçbir yere gönderilmez.");

    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>Hızlı bakıma dahil edilmez (ayrı bir rapor, farklı amaç).</summary>
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// No fix is offered; the findings are informational only.
    /// </summary>
    public override bool SupportsFix => false;

    /// <summary>Geçmişi doğrudan okur (rapor ekranı için).</summary>
    public Task<CrashHistoryReport> ReadAsync(CancellationToken ct) => _provider.ReadAsync(ct);

    /// <summary>
    /// Reuses the same provider read as ReadAsync, so the findings list and the report screen come
    /// from the same data.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Olay günlükleri okunuyor")));
        // Cancellation is passed through; a failed or cancelled read propagates to the base class.
        var report = await _provider.ReadAsync(ct).ConfigureAwait(false);
        return CrashHistoryText.ToFindings(report, Id);
    }
}
