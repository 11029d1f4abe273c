using Vallevan.Windows.Platform;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// A path to traverse when building a file system snapshot, with a maximum recursion depth.
/// </summary>
/// <param name="Path">Absolute directory path to scan.</param>
/// <param name="Depth">Maximum recursion depth relative to the root path.</param>
public sealed record FileRoot(string Path, int Depth);

/// <summary>
/// A registry key to enumerate when building a registry snapshot, with a recursion depth
/// and a list of value names.
/// </summary>
/// <param name="Root">Registry hive to read from.</param>
/// <param name="Key">Subkey path within the hive.</param>
/// <param name="Depth">Maximum recursion depth for subkey enumeration.</param>
/// <param name="ValueNames">Value names of interest under the key.</param>
public sealed record RegistryWatch(
    RegistryRoot Root,
    string Key,
    int Depth,
    IReadOnlyList<string>? ValueNames = null);
