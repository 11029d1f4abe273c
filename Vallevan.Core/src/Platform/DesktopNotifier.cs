/*
 * Sends a short desktop notification through a separate process and returns whether it was handed
 * off. On Linux it runs notify-send through CommandRunner and waits up to ten seconds for its exit
 * code. On Windows it starts a hidden PowerShell that shows a balloon tip, and it does not wait
 * for that process. Any exception, or a platform where neither path applies, gives false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace Vallevan.Core.Platform;

/// <summary>
/// Kısa masaüstü bildirimi: Linux'ta notify-send, Windows'ta PowerShell ile
/// balon bildirimi. Bildirim arayüzü kapansa da devam edebilsin diye ayrı
/// (shell olmayan) bir işlemle gönderilir.
/// </summary>
public static class DesktopNotifier
{
    public static async Task<bool> NotifyAsync(string title, string body, CancellationToken ct)
    {
        try
        {
            if (OperatingSystem.IsLinux() && CommandRunner.IsAvailable("notify-send"))
            {
                var result = await new CommandRunner().RunAsync(
                    "notify-send",
                    ["--app-name=Vallevan", "--icon=drive-harddisk", title, body], ct,
                    timeout: TimeSpan.FromSeconds(10))
                    .ConfigureAwait(false);
                // Success needs exit code 0 and no timeout, so a hung notify-send reports false.
                return result.Success;
            }
            if (OperatingSystem.IsWindows())
            {
                // The script sleeps nine seconds so the icon outlives the 8000 ms balloon before
                // it is disposed.
                string script =
                    "Add-Type -AssemblyName System.Windows.Forms; " +
                    "$n = New-Object System.Windows.Forms.NotifyIcon; " +
                    "$n.Icon = [System.Drawing.SystemIcons]::Information; $n.Visible = $true; " +
                    $"$n.ShowBalloonTip(8000, '{Escape(title)}', '{Escape(body)}', " +
                    "[System.Windows.Forms.ToolTipIcon]::Info); " +
                    "Start-Sleep -Seconds 9; $n.Dispose()";
                var psi = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (string arg in new[] {
                    "-NoProfile", "-WindowStyle", "Hidden", "-Command", script })
                    psi.ArgumentList.Add(arg);

                using var notification = System.Diagnostics.Process.Start(psi);
                // True only means PowerShell started, not that the balloon was shown.
                return notification is not null;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Typographic single quotes are folded to an apostrophe first, so they are doubled too; "it’s"
    /// becomes "it''s".
    /// </summary>
    private static string Escape(string s) =>
        s.Replace('\u2018', '\'').Replace('\u2019', '\'').Replace('\u201A', '\'').Replace('\u201B', '\'')
            .Replace("'", "''");
}
