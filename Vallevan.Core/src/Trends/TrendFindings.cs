using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.Core.Trends;

/// What a forecast finding carries: the kind marker and the bare volume
/// subject, so the acknowledge action can rebuild the finding's id
/// without parsing prose.
public sealed record TrendFindingPayload(string Kind, string Subject);

/// The module-facing half of trendwatch: which volumes trend at all, the
/// readings a scan feeds the tracker, the forecast findings, and the
/// forecast's Disk Map action.
public static class TrendFindings
{
    /// <summary>
    /// This value is stored in the payload and matched in Actions, so both must keep the same text.
    /// </summary>
    public const string ForecastKind = "forecast";

    /// The shell's name for the Disk Map page, reused wherever the UI
    /// takes the user there.
    public const string DiskMapPageKey = "disk";

    /// The forecast's Disk Map action: navigate there to see which
    /// folders take the space.
    public const string ActionDiskMap = "disk-map";

    /// What "Bunu atla" suppresses for: a month, after which the forecast
    /// re-asks with a fresh fit instead of silencing a trend forever.
    public const int ForecastAcknowledgeDays = 30;

    /// Volumes below this are too small for a forecast to mean anything,
    /// and are not worth a disk reading either.
    public const long MinTrackedVolumeBytes = 1024L * 1024 * 1024;

    public static string ForecastManualSteps =>
        L.T("Disk haritasıyla yeri kaplayan klasörleri bulun; Gereksiz Dosyalar ve Büyük Dosyalar ile yer açın.");

    public static FindingAction DiskMapAction =>
        new(ActionDiskMap, L.T("Disk haritasını aç"))
        {
            NavigateTo = DiskMapPageKey,
        };

    /// A volume of at least MinTrackedVolumeBytes that is not user media
    /// mounted under `/run/media/` or `/media/`.
    public static bool IsTracked(VolumeInfo v) =>
        v.TotalBytes >= MinTrackedVolumeBytes
        && !v.MountPoint.StartsWith("/run/media/", StringComparison.Ordinal)
        && !v.MountPoint.StartsWith("/media/", StringComparison.Ordinal);

    /// The per-scan disk readings, two series per volume: used space
    /// (moves over weeks — the forecast's input) and capacity (moves
    /// only when a drive is swapped, where the gap in the chart IS the
    /// fact).
    public static IReadOnlyList<TrendReading> VolumeReadings(IEnumerable<VolumeInfo> volumes) =>
        [.. volumes
            .Where(IsTracked)
            .SelectMany(v =>
            {
                // The subject is built by the same helper that Forecasts uses, so what is recorded
                // here lines up with what is read back there.
                var subject = TrendMetrics.VolumeSubject(v.MountPoint);
                return new[]
                {
                    new TrendReading(TrendMetrics.DiskUsed, subject, v.UsedBytes, v.Name),
                    new TrendReading(TrendMetrics.DiskTotal, subject, v.TotalBytes, v.Name),
                };
            })];

    /// Disk forecast findings: one per tracked volume with a known fill
    /// date — a warning when it fills soon with at least medium
    /// confidence, informational otherwise. Volumes without a date
    /// produce no finding.
    public static IReadOnlyList<Finding> Forecasts(
        string moduleId, string group, IEnumerable<VolumeInfo> volumes, TrendHistory history, DateOnly today)
    {
        var findings = new List<Finding>();
        foreach (var v in volumes.Where(IsTracked))
        {
            // This must stay identical to the subject built in VolumeReadings. If it differs,
            // history.Get finds no series.
            var subject = TrendMetrics.VolumeSubject(v.MountPoint);
            var f = TrendAnalysis.Forecast(
                subject, history.Get(TrendMetrics.DiskUsed, subject), v.UsedBytes, v.TotalBytes, today);
            // A volume whose pace is flat or too slow has no day count, so it produces no finding.
            if (f?.DaysUntilFull is not { } days) continue;
            // A warning needs both a near fill date and at least medium confidence. A
            // low-confidence near date is shown as info along with a note saying so.
            var urgent = f.FillsSoon && f.Confidence >= TrendConfidence.Medium;
            var title = f.FillsSoon
                ? L.T($"{v.Name} ({subject}) ~{Math.Round(days):0} gün içinde dolabilir")
                : L.T($"{v.Name} ({subject}) doluluk eğilimi");
            var lines = new List<string>
            {
                TrendAnalysis.ForecastText(f) + ".",
            };
            if (TrendAnalysis.Change30Text(f) is { } change)
                lines.Add(char.ToUpper(change[0], L.Culture) + change[1..] + ".");
            lines.Add(L.T($"Şu an {SizeFormatter.Format(v.UsedBytes)} / {SizeFormatter.Format(v.TotalBytes)} dolu."));
            if (f.FillsSoon && !urgent)
                lines.Add(L.T("Ölçümler düzensiz olduğu için uyarı sayılmadı."));
            lines.Add(L.T("Tahmin bir söz değildir: büyük bir indirme ya da temizlik eğilimi değiştirir."));
            findings.Add(new Finding
            {
                Id = $"forecast:{subject}",
                ModuleId = moduleId,
                Group = group,
                Severity = urgent ? Severity.Medium : Severity.Info,
                Title = title,
                Detail = string.Join(" ", lines),
                Path = v.MountPoint,
                CanFix = false,
                SelectedByDefault = false,
                ManualSteps = urgent ? ForecastManualSteps : null,
                AcknowledgeForDays = urgent ? ForecastAcknowledgeDays : null,
                Payload = new TrendFindingPayload(ForecastKind, subject),
            });
        }
        return findings;
    }

    public static IReadOnlyList<FindingAction> Actions(Finding finding)
    {
        // Only forecast payloads get the Disk Map action; any other finding gets no actions.
        if (finding.Payload is not TrendFindingPayload { Kind: ForecastKind }) return [];
        return [DiskMapAction];
    }

    /// Runs the forecast's Disk Map action; null for any other action.
    public static ActionResult? Run(FindingAction action)
    {
        if (action.Id != ActionDiskMap) return null;
        return ActionResult.Ok(
            L.T("Disk Analizi › Disk haritası yeri kaplayan klasörleri gösterir."),
            rescanSuggested: false);
    }
}
