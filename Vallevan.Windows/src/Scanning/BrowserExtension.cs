namespace Vallevan.Windows.Scanning;

/// <summary>Taranabilir tarayıcı tanımı.</summary>
public sealed record BrowserDefinition(
    string Name,                      // "Google Chrome" gibi görünen ad
    string Family,                    // "chrome" / "edge" / "brave" / "firefox"
    string UserDataDir,               // "C:\Users\u\AppData\Local\Google\Chrome\User Data"
    string[] ProcessNames,            // "chrome"
    string ExeName,                   // "chrome.exe" (App Paths anahtarı)
    string[] KnownExePaths,           // yedek çalıştırılabilir yolları
    string ExtensionsUrl,             // "chrome://extensions"
    bool Firefox = false);

/// <summary>Tarayıcı eklentisi.</summary>
public sealed record BrowserExtension(
    string BrowserName,
    string ProfileName,
    string Name,
    string Id,                        // Firefox gecko id veya Chrome crx id
    string Version,
    string SourceDir,                 // profil altındaki hedef dizini
    bool Enabled,
    bool FirefoxStyle = false);
