using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Install;

/// <summary>
/// The HKCU uninstall entry — what Windows' aggregated app list (Settings > Apps) reads for the installed
/// app. Stored under the current user's hive, the same hive <see cref="UserPath"/> writes PATH in:
/// a user-scoped install has no business elevating to write the machine hive. The key name is <c>Vallevan</c>.
///
/// The values themselves come from <see cref="InstallPlan"/>; re-executing rewrites them under the same key.
/// </summary>
public static class UninstallEntry
{
    private const RegistryRoot Root = RegistryRoot.CurrentUser;
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Vallevan";

    /// <param name="installedBytes">Total size of what the install wrote, not the package source.</param>
    /// <param name="hasIcon">Whether the install wrote an icon the entry can point at.</param>
    public static void Write(IRegistry registry, InstallPlan plan, string version, long installedBytes, bool hasIcon, DateTimeOffset installedAt)
    {
        // Every value is written under one fixed key, so a repeated install overwrites the earlier
        // values in place instead of adding a second entry.
        foreach (var value in plan.UninstallValues(version, installedBytes, hasIcon, installedAt))
            registry.SetValue(Root, UninstallKey, value.Name, value.Value, value.Type);
    }

    /// <summary>
    /// Only the key's presence is checked; a key with no values still counts as an existing entry.
    /// </summary>
    public static bool Exists(IRegistry registry) =>
        registry.KeyExists(Root, UninstallKey);

    /// <summary>
    /// Null when the key or the value is absent, so a caller cannot tell a missing entry apart from
    /// a missing version.
    /// </summary>
    public static string? ReadVersion(IRegistry registry) =>
        registry.GetString(Root, UninstallKey, "DisplayVersion");

    public static string? ReadInstallLocation(IRegistry registry) =>
        registry.GetString(Root, UninstallKey, "InstallLocation");

    /// <summary>
    /// Removes the entry with every value under it.
    /// </summary>
    public static void Remove(IRegistry registry) =>
        registry.DeleteKeyTree(Root, UninstallKey);

    /// <summary>
    /// Re-aims an existing entry at a new version so the Add/Remove Programs line doesn't keep showing the old
    /// version. A no-op when there's no entry to aim.
    /// </summary>
    public static bool UpdateVersion(IRegistry registry, string version)
    {
        // Without this check, SetValue could create the key holding nothing but DisplayVersion, an
        // entry no install made.
        if (!Exists(registry))
            return false;

        // The version goes through the same normalisation InstallPlan applies, so an update writes
        // it in the same form as a fresh install.
        registry.SetValue(Root, UninstallKey, "DisplayVersion",
            InstallPlan.NormalizeVersion(version), RegistryValueType.String);
        return true;
    }
}
