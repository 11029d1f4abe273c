using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// An installed program or store package reduced to its name, its publisher and the folders it is
/// known by.
/// </summary>
public sealed record InstalledKey(
    string Name,
    string Publisher,
    IReadOnlyList<string> Paths)
{
    /// <summary>
    /// The paths one entry keeps: the install location, the folder of the executable its uninstaller
    /// runs from, and the icon file's folder.
    /// </summary>
    public static InstalledKey FromProgram(InstalledProgram p)
    {
        List<string> paths = new();
        if (!string.IsNullOrWhiteSpace(p.InstallLocation))
        {
            // An install location that is null, empty or only whitespace adds no path.
            paths.Add(p.InstallLocation!);
        }
        // An MSI uninstall command names no program folder, and a relative file has no usable
        // folder, so both are skipped.
        UninstallCommand? command = UninstallStringParser.Parse(p.UninstallString);
        if (command is not null && !command.IsMsi && WinPath.IsRooted(command.File))
        {
            string? folder = WinPath.DirectoryName(command.File);
            if (folder is not null)
            {
                paths.Add(folder);
            }
        }
        if (!string.IsNullOrWhiteSpace(p.DisplayIcon))
        {
            // Everything after the first comma is dropped before the path is cleaned, e.g.
            // "C:\App\app.exe,0" becomes "C:\App\app.exe" with folder "C:\App".
            string icon = WinPath.Clean(p.DisplayIcon!.Split(',')[0]);
            if (WinPath.IsRooted(icon))
            {
                string? folder = WinPath.DirectoryName(icon);
                if (folder is not null)
                {
                    paths.Add(folder);
                }
            }
        }
        // The list can come back empty, and the same folder can appear more than once when several
        // sources point to it.
        return new InstalledKey(p.DisplayName, p.Publisher, paths);
    }

    /// <summary>
    /// A store package: the part of its name before the first dot is taken as the publisher, the rest
    /// as the display name; the install location is its only path.
    /// </summary>
    public static InstalledKey FromStore(AppxPackage pkg)
    {
        // The split happens at the first dot only, so "Contoso.Photo.Editor" gives publisher
        // "Contoso" and name "Photo.Editor".
        string name = pkg.Name; // e.g. Publisher.Product
        int dot = name.IndexOf('.');
        // A name that begins with a dot or has none gets a null publisher and keeps the whole name
        // as its display name.
        string? publisher = dot > 0 ? name[..dot] : null;
        // A name whose only dot is its last character, e.g. "Contoso.", still gets publisher
        // "Contoso" but keeps "Contoso." as its display name.
        string displayName = dot > 0 && dot + 1 < name.Length ? name[(dot + 1)..] : name;
        return new InstalledKey(displayName, publisher,
            pkg.InstallLocation is null ? Array.Empty<string>() : new[] { pkg.InstallLocation });
    }
}
