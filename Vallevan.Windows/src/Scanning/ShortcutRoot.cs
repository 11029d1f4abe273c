namespace Vallevan.Windows.Scanning;

/// <summary>
/// Kısayol taramasının bir kökü: görünen adı, klasörü, yönetici yetkisi
/// gerekip gerekmediği ve alt klasörlerin de taranıp taranmayacağı.
/// </summary>
public sealed record ShortcutRoot(
    string Label,
    string Directory,
    bool RequiresElevation,
    bool Recursive = true);
