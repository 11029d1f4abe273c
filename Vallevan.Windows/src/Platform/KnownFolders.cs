/*
 * Supplies the Windows folder paths that scanners read, as one immutable record. FromEnvironment
 * fills it from the running system, with fallbacks for the system folder, drive and x86 program
 * folder. UnderRoot builds the same layout beneath one directory, so tests can work on a fake
 * tree. The computed properties derive further paths from SystemRoot, SystemDrive, RoamingAppData
 * and ProgramData, so they follow whichever factory built the record.
 */
using System;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Tarayıcıların kullandığı bilinen klasörler; testler sahte kök dizini
/// <see cref="UnderRoot"/> ile verir.
/// </summary>
public sealed record KnownFolders(
    string UserProfile,
    string LocalAppData,
    string RoamingAppData,
    string Temp,
    string SystemRoot,
    string SystemDrive,
    string ProgramData,
    string ProgramFiles,
    string ProgramFilesX86,
    string Startup,
    string CommonStartup,
    string Recent)
{
    /// <summary>Çalışma zamanı ortamından gerçek değerler (Environment API önceliği).</summary>
    public static KnownFolders FromEnvironment()
    {
        // Resolution order for the system folder is the SpecialFolder lookup, then the SystemRoot
        // variable, then the literal C:\Windows.
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windir)) windir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        // For "C:\Windows" this yields "C:\", so SystemDrive keeps its trailing separator, unlike
        // Temp.
        var root = Path.GetPathRoot(windir);
        // The separator matters: Path.Combine("C:", "Windows.old") gives the drive-relative
        // "C:Windows.old", while "C:\" gives "C:\Windows.old". This branch is reached when windir
        // has no root, e.g. a relative value from the environment variable.
        if (string.IsNullOrEmpty(root)) root = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + Path.DirectorySeparatorChar;
        // GetFolderPath returns an empty string when the folder is unavailable, so an empty result
        // goes through the fallbacks below.
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The last fallback builds the folder under the resolved drive root, e.g. "C:\Program
        // Files (x86)".
        if (string.IsNullOrEmpty(x86)) x86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Path.Combine(root, "Program Files (x86)");
        // Only the three values above have fallbacks; the other GetFolderPath results go in as
        // returned and can be empty. Temp is trimmed because GetTempPath ends with a separator.
        return new(
            UserProfile: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            LocalAppData: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            RoamingAppData: Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Temp: Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar),
            SystemRoot: windir,
            SystemDrive: root,
            ProgramData: Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProgramFiles: Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ProgramFilesX86: x86,
            Startup: Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            CommonStartup: Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            Recent: Environment.GetFolderPath(Environment.SpecialFolder.Recent));
    }

    /// <summary>Test dizin ağacı için: her şey <paramref name="root"/> altında.</summary>
    public static KnownFolders UnderRoot(string root) => new(
        UserProfile: Path.Combine(root, "Users", "me"),
        LocalAppData: Path.Combine(root, "Users", "me", "AppData", "Local"),
        RoamingAppData: Path.Combine(root, "Users", "me", "AppData", "Roaming"),
        Temp: Path.Combine(root, "Users", "me", "AppData", "Local", "Temp"),
        SystemRoot: Path.Combine(root, "Windows"),
        SystemDrive: root,
        ProgramData: Path.Combine(root, "ProgramData"),
        ProgramFiles: Path.Combine(root, "Program Files"),
        ProgramFilesX86: Path.Combine(root, "Program Files (x86)"),
        Startup: Path.Combine(root, "Users", "me", "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
        CommonStartup: Path.Combine(root, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "StartUp"),
        Recent: Path.Combine(root, "Users", "me", "AppData", "Roaming", "Microsoft", "Windows", "Recent"));

    /// <summary>%SystemRoot%\Fonts.</summary>
    public string Fonts => Path.Combine(SystemRoot, "Fonts");

    /// <summary>%SystemRoot%\Logs.</summary>
    public string WindowsLogs => Path.Combine(SystemRoot, "Logs");

    /// <summary>%SystemDrive%\Windows.old.</summary>
    public string WindowsOld => Path.Combine(SystemDrive, "Windows.old");

    /// <summary>%SystemDrive%\hiberfil.sys.</summary>
    public string Hiberfil => Path.Combine(SystemDrive, "hiberfil.sys");

    /// <summary>Başlat menüsü kısayolları (kullanıcı başına).</summary>
    public string StartMenuPrograms => Path.Combine(RoamingAppData, "Microsoft", "Windows", "Start Menu", "Programs");

    /// <summary>Sistem çapında başlat menüsü kısayolları.</summary>
    public string CommonStartMenuPrograms => Path.Combine(ProgramData, "Microsoft", "Windows", "Start Menu", "Programs");
}
