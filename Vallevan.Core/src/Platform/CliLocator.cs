using System.Diagnostics.CodeAnalysis;

namespace Vallevan.Core.Platform;

/// <summary>
/// vallevan-cli yürütülebilir dosyasını bulur: önce uygulamanın kendisi, sonra
/// yanındaki dosya, ardından geliştirme ağacı, en son PATH.
/// </summary>
public static class CliLocator
{
    /// <summary>
    /// Returns null when none of the four places has the tool; the order matters because the first
    /// match wins.
    /// </summary>
    public static string? Find()
    {
        string name = OperatingSystem.IsWindows() ? "vallevan-cli.exe" : "vallevan-cli";

        string? self = Environment.ProcessPath;
        if (self is not null)
        {
            // The name match ignores case, so on Windows a process started as VALLEVAN-CLI.EXE still
            // counts as the tool itself.
            if (string.Equals(Path.GetFileName(self), name, StringComparison.OrdinalIgnoreCase))
                return self;

            string siblingPath = Path.Combine(Path.GetDirectoryName(self) ?? "", name);
            if (File.Exists(siblingPath))
                return siblingPath;
            // Geliştirme ağacında vallevan-cli, Vallevan.App yerine Vallevan.Cli çıktı dizinindedir.
            string devTreePath = self.Replace("Vallevan.App", "Vallevan.Cli", StringComparison.Ordinal);
            // Only the directory of the rewritten path is kept; the executable name is swapped for
            // the CLI name.
            devTreePath = Path.Combine(Path.GetDirectoryName(devTreePath) ?? "", name);
            if (File.Exists(devTreePath))
                return devTreePath;
        }

        return CommandRunner.FindInPath(name);
    }
}
