using System.Text.Json.Serialization;

namespace Vallevan.Core.AutoCare;

/// <summary>Bir otonom tur özeti; durum dosyasında saklanır.</summary>
/// <param name="Trigger">Koşuyu tetikleyen kaynak.</param>
public sealed record AutoCareRunSummary(
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    AutoCareTrigger Trigger,
    long BytesFreed,
    int Applied,
    int Failed,
    int Updated,
    int SkippedNeedsAdmin,
    int Pending,
    int NewPending,
    IReadOnlyList<string> Errors,
    IReadOnlyList<AutoCareModuleLine> Modules,
    bool Skipped = false)
{
    /// <summary>Turda uygulanan ya da başarısız olan bir iş var mı.</summary>
    [JsonIgnore]
    public bool DidSomething => Applied > 0 || Failed > 0;
}
