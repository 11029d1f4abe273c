using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Vallevan.Windows.Platform;

/// <summary>
/// <see cref="IRegistry"/> over the real registry (64-bit view, so WOW6432Node paths are read as
/// written). Reads return empty/null on missing keys or denied access; writes throw as the API does.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// On a 32-bit OS the 64-bit view falls back to the native view.
    /// </summary>
    static RegistryKey Base(RegistryRoot root) => RegistryKey.OpenBaseKey(
        root == RegistryRoot.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    static T Read<T>(RegistryRoot root, string key, Func<RegistryKey, T> read, T fallback)
    {
        // Only security, access and IO failures become the fallback. Any other exception reaches
        // the caller.
        try
        {
            using var hive = Base(root);
            // Leading and trailing backslashes are dropped, so "\Software\Acme\" and
            // "Software\Acme" open the same key.
            using var k = hive.OpenSubKey(key.Trim('\\'));
            return k is null ? fallback : read(k);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// False both for a missing key and for one that cannot be opened, so denied access looks like
    /// absence.
    /// </summary>
    public bool KeyExists(RegistryRoot root, string key) => Read(root, key, _ => true, false);

    public IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string key) => Read(root, key, k => k.GetSubKeyNames(), []);

    public IReadOnlyList<string> GetValueNames(RegistryRoot root, string key) => Read(root, key, k => k.GetValueNames(), []);

    // Expandable strings come back unexpanded, so a value can be written back as it was read.
    public object? GetValue(RegistryRoot root, string key, string name)
        => Read<object?>(root, key, k => k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), null);

    public void SetValue(RegistryRoot root, string key, string name, object value, RegistryValueType type)
    {
        using var hive = Base(root);
        // Missing parent keys are created on the way, so writing to a key that does not exist yet
        // succeeds.
        using var k = hive.CreateSubKey(key.Trim('\\'), writable: true);
        // Any type not listed below is written as a plain string.
        k.SetValue(name, value, type switch
        {
            RegistryValueType.ExpandString => RegistryValueKind.ExpandString,
            RegistryValueType.DWord => RegistryValueKind.DWord,
            RegistryValueType.QWord => RegistryValueKind.QWord,
            RegistryValueType.Binary => RegistryValueKind.Binary,
            RegistryValueType.MultiString => RegistryValueKind.MultiString,
            _ => RegistryValueKind.String,
        });
    }

    public void DeleteValue(RegistryRoot root, string key, string name)
    {
        using var hive = Base(root);
        using var k = hive.OpenSubKey(key.Trim('\\'), writable: true);
        // A missing key or a missing value is a no-op rather than an error.
        k?.DeleteValue(name, throwOnMissingValue: false);
    }

    public void DeleteKeyTree(RegistryRoot root, string key)
    {
        using var hive = Base(root);
        // Removes the key with all its subkeys and values. A missing key is not an error.
        hive.DeleteSubKeyTree(key.Trim('\\'), throwOnMissingSubKey: false);
    }
}
