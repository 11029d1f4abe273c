namespace Vallevan.Windows.Security;

/// <summary>
/// Bir tarayıcı profilinin arama motoru, ana sayfa, başlangıç adresleri ve
/// vekil sunucu ayarları.
/// </summary>
public sealed record BrowserStartupPrefs(
    string Browser,
    string Profile,
    string? SearchName,
    string? SearchUrl,
    string? Homepage,
    IReadOnlyList<string> StartupUrls,
    int? ProxyType = null,
    string? ProxyTarget = null);
