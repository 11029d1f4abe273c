using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;

namespace Vallevan.App.Design;

/// <summary>
/// Removal session of the design platform: the Windows removal parts over an empty registry, so
/// the wizard opens on any OS but finds no program and changes nothing.
/// </summary>
internal static class DesignRemoval
{
    public static RemovalSession CreateSession()
    {
        var services = AppServices.Platform.Services;
        var registry = new EmptyRegistry();
        return new RemovalSession(new WindowsRemovalEnvironment(services, registry),
            new WindowsRemovalActions(services, registry, Path.Combine(services.Paths.ConfigDir, "kaldirma-yedek")),
            new WindowsUninstallerRunner(services));
    }

    private sealed class EmptyRegistry : IRegistry
    {
        public bool KeyExists(RegistryRoot root, string key) => false;
        public IReadOnlyList<string> GetSubKeyNames(RegistryRoot root, string key) => [];
        public IReadOnlyList<string> GetValueNames(RegistryRoot root, string key) => [];
        public object? GetValue(RegistryRoot root, string key, string name) => null;
        public void SetValue(RegistryRoot root, string key, string name, object value, RegistryValueType type) { }
        public void DeleteValue(RegistryRoot root, string key, string name) { }
        public void DeleteKeyTree(RegistryRoot root, string key) { }
    }
}
