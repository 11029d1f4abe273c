namespace Vallevan.Windows.Scanning;

/// <summary>Chromium <c>manifest.json</c>'dan raporlanan alanlar (name/version/default_locale); yoksa null.</summary>
public sealed record ChromiumManifest(string? Name, string? Version, string? DefaultLocale);
