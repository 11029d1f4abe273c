using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

/// <summary>
/// One backup file a removal run created for a registry value before
/// deleting it.
/// </summary>
/// <param name="File">The backup file's name.</param>
/// <param name="Root">Which registry hive the value lived under.</param>
/// <param name="Key">The registry key path, under <paramref name="Root"/>.</param>
/// <param name="ValueName">The value's own name.</param>
public sealed record RegistryBackupRef(string File, RegistryRoot Root, string Key, string ValueName);
