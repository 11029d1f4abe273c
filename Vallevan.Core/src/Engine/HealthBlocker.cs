using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>Elle yapılacak sıradaki sorun — modülü, bulgusu ve düzeltme türüyle birlikte.</summary>
public sealed record HealthBlocker(ICareModule Module, Finding Finding, HealthFixKind Kind)
{
    /// <summary>Ekranda gösterilen yönerge; adımlar yoksa ayrıntıya, o da yoksa başlığa düşer.</summary>
    public string Instructions => Finding.ManualSteps ?? Finding.Detail ?? Finding.Title;

    /// <summary>
    /// Null means the blocker is not suppressed; set only when a matching active acknowledgement
    /// exists.
    /// </summary>
    public HealthAcknowledgement? Acknowledgement { get; init; }

    /// <summary>Bilerek bırakıldı mı.</summary>
    public bool IsAcknowledged => Acknowledgement is not null;

    /// <summary>Bu sorunun bastırma kaydındaki anahtarı.</summary>
    public string AcknowledgementKey => HealthAcknowledgement.KeyFor(Module.Id, Finding);
}
