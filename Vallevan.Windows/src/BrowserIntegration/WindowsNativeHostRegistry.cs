/*
 * Reads, writes and deletes keys under the current-user registry hive for the core native-host
 * abstraction, passing every call straight to the injected IRegistry. The empty value name ""
 * addresses a key's default value.
 */
using Vallevan.Core.BrowserIntegration;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.BrowserIntegration;

public sealed class WindowsNativeHostRegistry : INativeHostRegistry
{
    private readonly IRegistry _registry;

    public WindowsNativeHostRegistry(IRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Anahtarın varsayılan (adsız) değeri; yoksa <c>null</c>.</summary>
    public string? GetDefaultValue(string key)
    {
        var value = _registry.GetValue(RegistryRoot.CurrentUser, key, "");
        // A missing value and a non-string value both come back as null.
        return value as string;
    }

    /// <summary>Anahtarın varsayılan (adsız) değerini yazar.</summary>
    public void SetDefaultValue(string key, string value)
    {
        _registry.SetValue(RegistryRoot.CurrentUser, key, "", value, RegistryValueType.String);
    }

    /// <summary>Anahtarı değerler ve altanahtarlarla sil.</summary>
    public void DeleteKey(string key)
    {
        _registry.DeleteKeyTree(RegistryRoot.CurrentUser, key);
    }
}
