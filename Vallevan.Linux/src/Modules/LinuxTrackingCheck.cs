using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Bir izleme ayarını gruplanmış bir bulguya çevirir.
/// </summary>
public sealed record LinuxTrackingCheck(string Id, string Title, LinuxTrackingState State, string Detail, bool RequiresElevation, bool SelectedByDefault)
{
    /// <summary>Şu an kapatılabilir.</summary>
    public static string GroupOn => L.T("Kapatılabilir");
    /// <summary>Vallevan kapattı, geri alınabilir.</summary>
    public static string GroupRestorable => L.T("Vallevan'ın kapattıkları (geri alınabilir)");
    /// <summary>
    /// Any state other than On or OffByVallevan falls into this group.
    /// </summary>
    public static string GroupOff => L.T("Zaten kapalı");

    public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();
    public string? Path { get; init; }
    public LinuxRestoreEntry? Restore { get; init; }

    /// <summary>
    /// The finding id gets a "tracking:" prefix, so check id "popcon" becomes "tracking:popcon".
    /// </summary>
    public Finding ToFinding(string moduleId) => new()
    {
        Id = $"tracking:{Id}",
        ModuleId = moduleId,
        Group = State switch
        {
            LinuxTrackingState.On => GroupOn,
            LinuxTrackingState.OffByVallevan => GroupRestorable,
            _ => GroupOff,
        },
        Title = Title,
        Detail = Detail,
        Path = Path,
        Items = Items,
        Severity = Severity.Low,   // bir temizlik değil, bir gizlilik tercihi meselesi — "güçlü uyarı" değil
        CanFix = State == LinuxTrackingState.On,
        SelectedByDefault = State == LinuxTrackingState.On && SelectedByDefault,
        RequiresElevation = State != LinuxTrackingState.Off && RequiresElevation,
        SafeToAutoApply = false,   // bir gizlilik tercihi, "güvenli" bir temizlik değil
        Timestamp = Restore?.ChangedAt,
        Payload = this,
    };
}
