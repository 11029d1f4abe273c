using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// One leftover named after an application that is gone — a vendor folder
/// under <c>Software\</c> whose recorded install path is missing.
/// </summary>
public sealed record RegistryLeftover(
    RegistryRoot Root, string Key, string Name, string MissingPath, int SubKeyCount)
{
    /// <summary>
    /// Prefixes the short hive name so the same Software path under both hives stays distinct.
    /// </summary>
    public string Id => RegistryRootNames.Short(Root) + "\\" + Key;
    public string Location => RegistryRootNames.Display(Root, Key);
    /// <summary>
    /// A null value name targets the whole vendor key, sub-keys included, not a single value.
    /// </summary>
    public RegistryDeletion Deletion => new(Root, Key, null);
}

public sealed class RegistryLeftoverScanner
{
    // "Software" of both hives, plus the 32-bit view of the machine hive.
    private static readonly (RegistryRoot Root, string Key)[] Roots =
    [
        (RegistryRoot.CurrentUser, "Software"),
        (RegistryRoot.LocalMachine, "Software"),
        (RegistryRoot.LocalMachine, @"Software\WOW6432Node")
    ];

    // Folders the platform itself owns — never surfaced for removal.
    private static readonly HashSet<string> ProtectedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Classes", "Clients", "Policies", "RegisteredApplications", "WOW6432Node", "ODBC",
        "Partner", "DefaultUserEnvironment", "Khronos", "Setup", "Wow6432Node",
        // Browsers, runtimes and tools — never surfaced either.
        "Mozilla", "MozillaPlugins", "Google", "Chromium", "Apple Inc.", "Apple Computer, Inc.",
        "Valve", "Wine", "Cygwin", "GitForWindows", "Python", "PythonCore", "Node.js",
        "Docker Inc.", "OpenSSH", "Sysinternals"
    };

    private readonly IRegistry _registry;
    private readonly FileProbe _files;
    private readonly LeftoverMatcher _matcher;

    public RegistryLeftoverScanner(IRegistry registry, FileProbe files, LeftoverMatcher matcher)
    {
        _registry = registry;
        _files = files;
        _matcher = matcher;
    }

    public IReadOnlyList<RegistryLeftover> Scan(CancellationToken ct = default)
    {
        var list = new List<RegistryLeftover>();
        foreach (var (root, parent) in Roots)
        {
            foreach (var sub in _registry.GetSubKeyNames(root, parent))
            {
                // Cancellation is checked per vendor folder, so a large hive stops promptly.
                ct.ThrowIfCancellationRequested();
                // Both the fixed list and the matcher's rules must pass before a folder is read.
                if (ProtectedKeys.Contains(sub) || _matcher.IsProtectedName(sub)) continue;

                var path = parent + "\\" + sub;
                var subKeys = _registry.GetSubKeyNames(root, path);

                // The folder's own values, plus those of its product keys.
                var values = ReadValues(root, path).ToList();
                foreach (var product in subKeys)
                    values.AddRange(ReadValues(root, path + "\\" + product));

                var missing = LeftoverMatcher.MissingInstallPath(values, _files);
                // Only a folder with a recorded path that is missing is reported. A folder with no
                // path values is not.
                if (missing is not null)
                    list.Add(new RegistryLeftover(root, path, sub, missing, subKeys.Count));
            }
        }
        return list;
    }

    private IEnumerable<KeyValuePair<string, string>> ReadValues(RegistryRoot root, string key)
    {
        foreach (var name in _registry.GetValueNames(root, key))
            if (name.Length > 0) yield return new(name, _registry.GetString(root, key, name));
    }
}
