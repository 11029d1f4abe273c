/*
 * Starts the program at a path after running the optional BeforeStart hook, and returns the
 * exception message instead of throwing for the three caught exception types; a null return means
 * Process.Start completed.
 */
using System.Diagnostics;

namespace Vallevan.Core.Update;

public static class Relauncher
{
    public static Action? BeforeStart { get; set; }

    public static string? Start(string path)
    {
        try
        {
            BeforeStart?.Invoke();
            var shell = OperatingSystem.IsWindows();
            var info = new ProcessStartInfo(path) { UseShellExecute = shell };
            // With shell execute on Windows the program starts in its own folder; elsewhere it
            // starts in the user's home folder.
            info.WorkingDirectory = shell
                ? Path.GetDirectoryName(path) ?? ""
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            using var started = Process.Start(info);
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                   or InvalidOperationException or FileNotFoundException)
        {
            return ex.Message;
        }
    }
}
