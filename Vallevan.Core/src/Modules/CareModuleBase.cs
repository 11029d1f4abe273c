using System.Diagnostics;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules;

/// <summary>
/// Common module plumbing: a timed scan that never throws (but for cancellation), and a fix that
/// runs <see cref="FixOneAsync"/> for each confirmed finding in turn.
/// </summary>
public abstract class CareModuleBase : ICareModule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract ModuleCategory Category { get; }

    public virtual bool IncludedInQuickCare => true;
    public virtual bool SupportsFix => true;
    public virtual string FixVerb => L.T("Temizle");

    protected abstract Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct);

    protected virtual Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct) =>
        Task.FromResult(new FixOutcome(finding, false, 0, L.T("Bu modül bu öğeyi düzeltemez.")));

    public async Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // The watch starts before the try, so an error result also reports how long the scan ran.
        var watch = Stopwatch.StartNew();
        var warnings = new List<string>();
        try
        {
            var findings = await ScanCoreAsync(progress, warnings, ct).ConfigureAwait(false);
            return new ScanResult { ModuleId = Id, Findings = findings, Duration = watch.Elapsed, Warnings = warnings };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this scan's own token is rethrown; an
            // OperationCanceledException from anything else becomes an error result.
            throw;
        }
        catch (Exception ex)
        {
            // Warnings gathered before the failure are kept in the error result.
            return ScanResult.FromError(Id, ex, watch.Elapsed, warnings);
        }
    }

    public virtual async Task<FixResult> FixAsync(IReadOnlyList<Finding> findings, IProgress<FixProgress>? progress, CancellationToken ct)
    {
        var outcomes = new List<FixOutcome>(findings.Count);
        // The engine's recorder (if any) attributes trash moves to the finding being fixed.
        var recorder = ChangeRecorder.Current;
        for (var i = 0; i < findings.Count; i++)
        {
            // Cancellation is checked before each finding; when it throws, the outcomes already
            // gathered are not returned.
            ct.ThrowIfCancellationRequested();
            var finding = findings[i];
            progress?.Report(new FixProgress(finding.Title, i, findings.Count));
            recorder?.EnterFinding(finding);
            FixOutcome outcome;
            try
            {
                outcome = await FixOneAsync(finding, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The recorder leaves the finding before the rethrow, so Enter and Exit stay
                // paired on every path.
                recorder?.ExitFinding();
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a failed outcome for this finding, and the loop goes
                // on with the next one.
                outcome = new FixOutcome(finding, false, 0, ex.Message);
            }
            recorder?.ExitFinding();
            outcomes.Add(outcome);
            // The outcome is recorded only after the recorder has left the finding.
            recorder?.RecordOutcome(outcome);
        }
        progress?.Report(new FixProgress(L.T("Tamamlandı"), findings.Count, findings.Count));
        return new FixResult { ModuleId = Id, Outcomes = outcomes };
    }

    public virtual IReadOnlyList<FindingAction> GetActions(Finding finding) => [];

    public virtual Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct) =>
        Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));
}
