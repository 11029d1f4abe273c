namespace Vallevan.Core.BrowserIntegration;

/// <summary>A browser found on the machine: its name, family, executable and extensions page.</summary>
public sealed record InstalledBrowser(string Name, BrowserFamily Family, string Executable, string ExtensionsUrl);
