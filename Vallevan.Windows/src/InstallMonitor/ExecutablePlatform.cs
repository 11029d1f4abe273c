namespace Vallevan.Windows.InstallMonitor;

/// <summary>Which system an installer file is meant for, judged by its extension.</summary>
public enum ExecutablePlatform
{
    Unknown,
    Windows,
    Mac,
    Linux,
}
