using System.Text.Json.Serialization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>One file or directory an install created or changed.</summary>
public sealed record FsEntry(string Path, bool IsDirectory, long Size, DateTime LastWriteUtc);

/// <summary>One file system entry as listed in a snapshot, with its link flag.</summary>
public sealed record FsListing(string Path, bool IsDirectory, bool IsLink, long Size, DateTime LastWriteUtc);

/// <summary>
/// A registry key named by its hive and path; only Root and Key are stored, the rest is derived on
/// read.
/// </summary>
public sealed record RegistryKeyRef(RegistryRoot Root, string Key)
{
    [JsonIgnore]
    public string Display => RegistryRootNames.Display(Root, Key);

    /// <summary>
    /// Lower-cased so keys that differ only in case compare as one; Windows registry names are
    /// case-insensitive.
    /// </summary>
    [JsonIgnore]
    public string Id => Display.ToLowerInvariant();
}
