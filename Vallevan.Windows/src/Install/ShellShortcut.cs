/*
 * Creates a Windows .lnk shortcut by late-binding to the WScript.Shell COM object, which resolves
 * the ProgID, makes sure the folder exists, sets the shortcut's properties and saves. Nested
 * finally blocks release both COM objects even if a property set or Save throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Install;

/// <summary>
/// .lnk (Windows kısayolu) oluşturur. <c>IWshRuntimeLibrary</c> COM tür kütüphanesini
/// gerektirmemek için WScript.Shell <c>CreateShortcut</c> üzerinden late-bind ediyoruz.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ShellShortcut
{
    public static void Create(string shortcutPath, string target, string workingDirectory, string? iconPath, string description)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException(L.T("WScript.Shell bu sistemde kayıtlı değil."));

        // The shortcut's parent folder is created first so that Save has an existing directory to
        // write into.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        var shell = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException(L.T("WScript.Shell oluşturulamadı."));
        try
        {
            dynamic dynamicShell = shell;
            dynamic shortcut = dynamicShell.CreateShortcut(shortcutPath);
            try
            {
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = workingDirectory;
                shortcut.Description = description;
                // The ",0" suffix selects the first icon resource in the file.
                if (!string.IsNullOrEmpty(iconPath))
                    shortcut.IconLocation = iconPath + ",0";
                shortcut.Save();
            }
            finally
            {
                // The shortcut is released before the shell that created it.
                Marshal.FinalReleaseComObject(shortcut);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
