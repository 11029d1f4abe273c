namespace Vallevan.Windows.Platform;

/// <summary>How a hive is written: short (HKCU), long (HKEY_CURRENT_USER, for reg.exe and .reg files).</summary>
public static class RegistryRootNames
{
    public static string Short(RegistryRoot root) => root == RegistryRoot.LocalMachine ? "HKLM" : "HKCU";

    public static string Long(RegistryRoot root) => root == RegistryRoot.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    /// <summary>"HKCU\Software\…": what the user sees and reg.exe accepts.</summary>
    public static string Display(RegistryRoot root, string key) => Short(root) + @"\" + key.Trim('\\');
}
