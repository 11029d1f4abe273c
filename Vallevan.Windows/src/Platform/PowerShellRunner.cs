using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Önyüklü her PowerShell çağrısının <strong>tek</strong> kopyası: konsol kodlaması
/// (yoksa Türkçe/Ukraynaca çıktı mojibake olur), sessiz ilerleme çubuğu
/// (<c>ProgressPreference='SilentlyContinue'</c>), profilsiz yürütme ve yürütme
/// ilkesi atlaması. Zaman aşımı verilmezse 60 saniyedir.
/// </summary>
public static class PowerShellRunner
{
    /// <summary>
    /// The prelude is prepended to every script, so the encoding and progress settings hold before
    /// user code runs; it ends with "; " so the script starts as a separate statement.
    /// </summary>
    private const string Prelude =
        "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; ";

    /// <summary>Betiği önyüklü çalıştırır.</summary>
    public static Task<CommandResult> RunAsync(
        CommandRunner commands, string script, CancellationToken ct, TimeSpan? timeout = null) =>
        commands.RunAsync(
            "powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", Prelude + script],
            ct,
            timeout: timeout ?? TimeSpan.FromSeconds(60));
}
