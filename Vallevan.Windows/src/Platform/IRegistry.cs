namespace Vallevan.Windows.Platform;

// Access to the registry.
//
// Parameters
//
// A hive and a path inside it, a value name where that applies.
//
// Outputs
//
// Reads return what is there or null where the key/value is missing.
public interface IRegistry
{
    /// <summary>
    /// Every member takes a hive and a path relative to it, never a full path with the hive name.
    /// </summary>
    bool KeyExists(RegistryRoot root, string key);

    IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string key);

    // Value names, not data.
    IReadOnlyList<string> GetValueNames(RegistryRoot root, string key);

    /// <summary>
    /// Null both when the key is missing and when the value is.
    /// </summary>
    object? GetValue(RegistryRoot root, string key, string name);

    /// <summary>
    /// The type is passed explicitly so a value is written back as the kind it was read as.
    /// </summary>
    void SetValue(RegistryRoot root, string key, string name, object value, RegistryValueType type);

    void DeleteValue(RegistryRoot root, string key, string name);

    // Deletes a key and everything under it.
    void DeleteKeyTree(RegistryRoot root, string key);
}
