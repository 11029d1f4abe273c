using Microsoft.Win32;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Install;

/// <summary>
/// User `PATH` access. Append/remove run through a <see cref="IUserPathStore"/> so a test replaces the registry
/// with a value.
///
/// `Read`/`Write` keep the value's own kind: flattening an expandable value is the failure this file
/// refuses to have on the real PATH.
/// </summary>
public static class UserPath
{
    /// <returns>True when the entry is in place — false when no updated value could be produced.</returns>
    public static bool Add(IUserPathStore store, string directory)
    {
        // When there is no Path value, raw is null and expandable is true, so a first write
        // creates an expandable value.
        var (raw, expandable) = store.Read();
        // The store's Expand is passed in so entries are compared in expanded form, letting a
        // %USERPROFILE% entry match the literal directory.
        var next = InstallPlan.PathWithDirectory(raw, directory, store.Expand);
        // A null result means no value was produced; nothing is written, so the stored PATH stays
        // as it was.
        if (next is null)
            return false;

        // The kind read above is written back; writing an expandable PATH as a plain string would
        // leave its %VAR% entries unexpanded.
        store.Write(next, expandable);
        return true;
    }

    /// <returns>True when the entry is gone — false when no updated value could be produced.</returns>
    public static bool Remove(IUserPathStore store, string directory)
    {
        var (raw, expandable) = store.Read();
        // Like Add, this compares entries after expansion, so an entry stored with variables is
        // still found and removed.
        var next = InstallPlan.PathWithoutDirectory(raw, directory, store.Expand);
        if (next is null)
            return false;

        store.Write(next, expandable);
        return true;
    }
}

/// <summary>
/// `HKCU\Environment\Path`, kind included. `DoNotExpandEnvironmentNames` returns `%USERPROFILE%...` intact instead
/// of expanding it; entries are compared after expansion through <see cref="Expand"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsUserPathStore : IUserPathStore
{
    private const string ValueName = "Path";

    public (string? Value, bool Expandable) Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey("Environment", writable: false);
        // A missing key, a missing value or a non-string value all lead to (null, true).
        if (key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw)
            return (null, true);

        // Only ExpandString counts as expandable; any other string kind is written back as a plain
        // String.
        return (raw, key.GetValueKind(ValueName) == RegistryValueKind.ExpandString);
    }

    public void Write(string value, bool expandable)
    {
        using var key = Registry.CurrentUser.CreateSubKey("Environment", writable: true);
        // CreateSubKey opens the key when it already exists and creates it otherwise, so
        // Environment is there even on a first write.
        key!.SetValue(ValueName, value, expandable ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    public string Expand(string value) => Environment.ExpandEnvironmentVariables(value);
}
