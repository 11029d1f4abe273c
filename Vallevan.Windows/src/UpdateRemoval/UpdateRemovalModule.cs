/*
 * Lists installed updates as findings and removes the ones the user selects. A scan runs the
 * backend's list command and parses its output with UpdateRemovalRules. Each resulting
 * InstalledUpdate becomes a fixable finding that carries the update as its Payload. When the
 * backend reports a pending reboot, a non-fixable notice comes first. Each fix goes through
 * UpdateRemover, and its result is stored in _results by KB so DescribeUndo can later say whether
 * a reboot is needed.
 */
using Vallevan.Core.Journal;
using Vallevan.Core.Platform;
using Vallevan.Core;
using System.Collections.Concurrent;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.Windows.UpdateRemoval;

/// <summary>
/// Kurulu Windows güncellemelerini listeleyip seçilenleri kaldırır.
/// </summary>
public sealed class UpdateRemovalModule : CareModuleBase, IReversibleModule
{
    public const string ModuleId = "update-removal";

    /// <summary>
    /// GetActions hands out this action id and RunActionAsync matches on it, so both must use the
    /// same value or the support action reports that no such action exists.
    /// </summary>
    private const string ActionSupport = "support-page";

    private readonly IUpdateRemovalBackend _backend;
    private readonly UpdateRemover _remover;
    /// <summary>
    /// Holds the latest removal result per KB for the life of this module. Keys compare
    /// case-insensitively, and a later removal of the same KB overwrites the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, UpdateRemovalResult> _results =
        new(StringComparer.OrdinalIgnoreCase);

    public UpdateRemovalModule(IUpdateRemovalBackend backend)
    {
        _backend = backend;
        _remover = new UpdateRemover(backend);
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Windows Güncellemelerini Kaldır");

    public override string Description => L.T(
        "Kurulu Windows güncellemeleri (KB), açıklaması ve kurulum tarihiyle. Sorun çıkaran bir güncellemeyi seçip kaldırın: önce geri yükleme noktası, sonra wusa, wusa reddederse DISM. Hizmet yığınıyla birleşik bazı toplu güncelleştirmeler kaldırılamaz; Vallevan bunu açıkça söyler. Yeniden başlatmayı siz yaparsınız.");

    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("Seçilenleri kaldır");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Kurulu güncellemeler"), 0.2));

        // The output is parsed even when the command reports failure, so any updates it did print
        // still become findings.
        CommandResult run = await _backend.ListAsync(ct).ConfigureAwait(false);

        IReadOnlyList<InstalledUpdate> updates = UpdateRemovalRules.ParseList(run.StdOut);
        // A warning is added only when nothing parsed and the command failed. A failed run that
        // still printed updates gives no warning, and a successful empty list simply yields no
        // update findings.
        if (updates.Count == 0 && !run.Success)
            warnings.Add(L.T($"Güncellemeler listelenemedi: {run.ErrorSummary}"));

        var findings = new List<Finding>();
        // The reboot notice has no InstalledUpdate payload, so GetActions offers it nothing and
        // FixOneAsync returns a failure for it.
        if (_backend.RebootPending())
        {
            findings.Add(new Finding
            {
                Id = "reboot-pending",
                ModuleId = Id,
                Group = L.T("Durum"),
                Title = L.T("Yeniden başlatma bekleniyor"),
                Detail = L.T("Windows bir güncellemeyi kurmak ya da kaldırmak için yeniden başlatma bekliyor; kaldırılan güncellemeler ancak bilgisayar yeniden başlayınca tamamen gider."),
                CanFix = false,
                SelectedByDefault = false,
            });
        }

        foreach (InstalledUpdate u in updates)
        {
            // Parts are added in the order description, install date, installer, and joined with "
            // · ". Blank or missing parts are skipped, so a row with only a date shows just the
            // date text.
            var detailParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(u.Description)) detailParts.Add(u.Description);
            if (u.InstalledOn is { } d) detailParts.Add(L.T($"kuruldu: {d.ToLocalTime():d} ({TimeFormatter.Relative(d)})"));
            if (!string.IsNullOrWhiteSpace(u.InstalledBy)) detailParts.Add(u.InstalledBy!);

            // The KB serves as both finding Id and Title, and the InstalledUpdate payload is what
            // fix, action and undo code read back.
            findings.Add(new Finding
            {
                Id = u.Kb,
                ModuleId = Id,
                Group = L.T("Kurulu güncellemeler"),
                Title = u.Kb,
                Detail = string.Join(" · ", detailParts),
                Severity = Severity.Info,
                SelectedByDefault = false,
                CanFix = true,
                RequiresElevation = true,
                Timestamp = u.InstalledOn,
                Payload = u,
            });
        }

        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return findings;
    }

    /// <summary>Seçilen güncellemeyi kaldırır; sonuç rapor ve geri alma açıklaması için saklanır.</summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Rows without an update payload, such as the reboot notice, fail here and never reach the
        // remover.
        if (finding.Payload is not InstalledUpdate update)
            return new FixOutcome(finding, false, 0, L.T("Toplu kaldırma bu satır için geçerli değil."));

        UpdateRemovalResult result = await _remover.RemoveAsync(update, progress: null, ct).ConfigureAwait(false);
        // The result is stored before returning so DescribeUndo can later read RebootRequired for
        // this KB.
        _results[update.Kb] = result;

        return result.Success
            ? new FixOutcome(finding, true)
            : new FixOutcome(finding, false, 0, result.Message);
    }

    /// <summary>Son kaldırma sonucu.</summary>
    public UpdateRemovalResult? LastResult(string kb) =>
        _results.TryGetValue(kb, out UpdateRemovalResult? r) ? r : null;

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not InstalledUpdate)
            return Array.Empty<FindingAction>();
        return new[] { new FindingAction(ActionSupport, L.T("Microsoft destek sayfası"), RequiresElevation: false, IsDestructive: false) };
    }

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Both the payload type and the action id must match; anything else falls through to the
        // failure below.
        if (finding.Payload is InstalledUpdate u && action.Id == ActionSupport)
        {
            string url = SupportUrl(u);
            // The outcome depends only on whether the shell opened the address, and on failure the
            // address appears in the message.
            return Task.FromResult(ShellOpener.Open(url)
                ? ActionResult.Ok()
                : ActionResult.Fail(L.T($"Tarayıcı açılamadı: {url}")));
        }
        return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));
    }

    /// <summary>Güncellemenin Microsoft destek sayfası adresi.</summary>
    public static string SupportUrl(InstalledUpdate u) => $"https://support.microsoft.com/help/{u.Number}";

    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Only update rows get an undo description. Failed removals get a plain description, and
        // successful ones get a not-reversible one.
        if (change.Finding.Payload is not InstalledUpdate u) return null;
        if (!change.Success)
            return UndoInfo.Described(L.T($"{u.Kb} kaldırılamadı"), ChangeKind.Package);

        // LastResult is null when this instance never removed the KB. Only a stored RebootRequired
        // of true adds the reboot note.
        string mesaj = LastResult(u.Kb)?.RebootRequired == true
            ? L.T($"{u.Kb} kaldırıldı (yeniden başlatma gerekiyor)")
            : L.T($"{u.Kb} kaldırıldı");
        return UndoInfo.NotReversible(
            L.T("Kaldırılan güncelleme Vallevan'tan geri alınamaz; Windows Update ile yeniden kurulur (Ayarlar › Windows Update › Güncelleştirmeleri denetle)."),
            mesaj, ChangeKind.Package);
    }

    /// <summary>
    /// This always fails, matching the not-reversible description from DescribeUndo.
    /// </summary>
    public Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct) =>
        Task.FromResult(UndoResult.Fail(L.T("Kaldırılan güncelleme Vallevan'tan geri alınamaz; Windows Update ile yeniden kurulur (Ayarlar › Windows Update › Güncelleştirmeleri denetle).")));
}
