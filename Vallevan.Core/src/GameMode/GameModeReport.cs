namespace Vallevan.Core.GameMode;

/// <summary>
/// Oyun Modu'nun bir kez düğmeye basılıp alınan sonucu. <see cref="Success"/>: bu
/// çağrıda yapılmak istenen her iç adım tamamlandı mı; <see cref="IsOn"/>: modun
/// anlık durumu; <see cref="Changed"/>: bu çağrı bir şeyi değiştirdi mi.
/// </summary>
public sealed record GameModeReport(bool Success, bool IsOn, IReadOnlyList<string> Done, IReadOnlyList<string> Notes,
    bool Changed = true, bool MayNeedReboot = false)
{
    public IReadOnlyList<string> Done { get; init; } = Done;
    public IReadOnlyList<string> Notes { get; init; } = Notes;

    public string Summary => string.Join(" · ", Done.Concat(Notes));
}
