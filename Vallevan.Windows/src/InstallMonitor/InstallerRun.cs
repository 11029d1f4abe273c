namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Kurulum programının çalıştırılmasının sonucu: başladı mı, çıkış kodu, zaman aşımına uğradı mı ve varsa hata.
/// </summary>
public sealed record InstallerRun(bool Started, int? ExitCode, bool TimedOut, string? Error = null);
