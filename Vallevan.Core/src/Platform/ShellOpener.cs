using System.Diagnostics;

namespace Vallevan.Core.Platform;

/// <summary>Opens files, folders and links with the desktop's default handler.</summary>
public static class ShellOpener
{
    /// <summary>Opens a file, folder or URL; false when nothing could be started.</summary>
    public static bool Open(string? target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [target]))?.Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Shows the item in its folder (selected on Windows); false when it can't be opened.</summary>
    public static bool RevealInFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (OperatingSystem.IsWindows() && File.Exists(path))
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", ["/select,", path]))?.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        return Open(Directory.Exists(path) ? path : Path.GetDirectoryName(path));
    }
}
