using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Rules;

/// <summary>Ties a winget package to its uninstall entry (publisher, folder) and to a running process.</summary>
public static class RunningPackageRules
{
    /// <summary>The entries named like the package: publisher of the first, every rooted install folder.</summary>
    public static PackageInstallInfo InfoFor(WingetPackage pkg, IReadOnlyList<InstalledProgram> installed)
    {
        var matches = installed.Where(p => p.DisplayName.Equals(pkg.Name, StringComparison.OrdinalIgnoreCase)
                                           || (pkg.Name.Length >= 4 && p.DisplayName.StartsWith(pkg.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (matches.Count == 0) return PackageInstallInfo.None;
        var dirs = matches.Select(p => WinPath.Clean(p.InstallLocation).TrimEnd('\\', '/'))
            .Where(d => d.Length > 3 && WinPath.IsRooted(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new PackageInstallInfo(matches.Select(p => p.Publisher).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)), dirs);
    }

    /// <summary>A process whose program file lies in one of the package's install folders.</summary>
    public static PackageProcess? FindRunning(WingetPackage pkg, PackageInstallInfo info, IReadOnlyList<PackageProcess> processes)
        => info.InstallDirs.Count == 0 ? null : processes.FirstOrDefault(p =>
            info.InstallDirs.Any(d => p.ImagePath.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)));
}
