using System.Text.RegularExpressions;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>Finds Steam's install folder and its game libraries (libraryfolders.vdf).</summary>
public static partial class SteamLocator
{
    [GeneratedRegex(@"^\s*""path""\s+""(?<p>[^""]+)""", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex VdfPath();

    /// <summary>The Steam folder from the registry, else the default under Program Files (x86); null when none exists.</summary>
    public static string? InstallRoot(IRegistry registry, KnownFolders folders, FileProbe probe)
    {
        string?[] candidates =
        [
            registry.GetString(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
            registry.GetString(RegistryRoot.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            registry.GetString(RegistryRoot.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
            WinPath.Combine(folders.ProgramFilesX86, "Steam"),
        ];
        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => WinPath.Clean(c).Replace('/', '\\').TrimEnd('\\'))
            .FirstOrDefault(probe.DirectoryExists);
    }

    /// <summary>The root plus every library the vdf lists, each once and only when it exists.</summary>
    public static IReadOnlyList<string> Libraries(string? root, string? vdf, FileProbe probe)
    {
        var all = new List<string>();
        if (root is not null) all.Add(root);
        if (vdf is not null)
            all.AddRange(VdfPath().Matches(vdf).Select(m => m.Groups["p"].Value.Replace(@"\\", @"\")));
        return all.Select(p => p.Replace('/', '\\').TrimEnd('\\'))
            .Where(p => p.Length > 0 && probe.DirectoryExists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string ShaderCache(string library) => WinPath.Combine(library, @"steamapps\shadercache");
}
