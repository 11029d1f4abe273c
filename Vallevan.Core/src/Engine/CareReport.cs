using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>Tarama sonuçlarının hepsinin toplu hâli.</summary>
public sealed class CareReport
{
    /// <summary>
    /// Totals below are recomputed from Results on every read, so callers reading them often pay a
    /// full pass each time.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }
    public required TimeSpan Duration { get; init; }
    public required IReadOnlyList<ScanResult> Results { get; init; }

    /// <summary>Bulunan her şeyin toplamı.</summary>
    public long TotalBytes => Results.Sum(r => r.TotalBytes);

    /// <summary>Otomatik işaretli olanların toplamı.</summary>
    public long DefaultSelectedBytes => Results.Sum(r => r.DefaultSelectedBytes);

    /// <summary>Toplam önerilen eylem sayısı.</summary>
    public int TotalFindings => Results.Sum(r => r.Findings.Count);

    /// <summary>Taranamayanların sayısı.</summary>
    public int FailedModules => Results.Count(r => r.Failed);

    /// <summary>
    /// Returns the first result whose module id matches exactly with ordinal, case-sensitive
    /// comparison; null when the module was not in this scan.
    /// </summary>
    public ScanResult? For(string moduleId) => Results.FirstOrDefault(r => r.ModuleId == moduleId);

    /// <summary>En ağır bulgunun önem seviyesi; hiç bulgu yoksa Info.</summary>
    public Severity MaxSeverity =>
        Results.SelectMany(r => r.Findings).Select(f => f.Severity).DefaultIfEmpty(Severity.Info).Max();
}
