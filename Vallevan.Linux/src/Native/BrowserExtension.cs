namespace Vallevan.Linux.Native;

/// <summary>
/// One installed browser extension as the browser's own profile metadata describes it.
/// <see cref="Path"/> is the extension's folder (Chromium) or XPI file (Firefox).
/// </summary>
public sealed record BrowserExtension(string Browser, string Name, string Id, string Version, string Path, bool Enabled);
