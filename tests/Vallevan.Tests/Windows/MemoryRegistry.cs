/*
 * Implements IRegistry over a dictionary of value dictionaries, one per "root\key" string, with
 * key paths and value names compared case-insensitively. Tests seed it with the chaining Set and
 * read or remove its Keys directly. It lists no subkeys and ignores value types.
 */
using Vallevan.Windows.Platform;

namespace Vallevan.Tests.Windows;

// Stand-in: an in-memory registry: (root, key) → values; keys are case-insensitive like the real one.
internal sealed class MemoryRegistry : IRegistry
{
    /// <summary>
    /// Public so tests and their helpers can remove a key directly; they must build the same
    /// "root\key" string that K does.
    /// </summary>
    public readonly Dictionary<string, Dictionary<string, object>> Keys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Joins the enum name and path, e.g. "CurrentUser\Software\Editor".
    /// </summary>
    static string K(RegistryRoot r, string k) => r + "\\" + k;
    public MemoryRegistry Set(RegistryRoot r, string k, string n, object v)
    {
        // The value dictionary for a key is created on its first value.
        if (!Keys.TryGetValue(K(r, k), out var vals)) Keys[K(r, k)] = vals = new(StringComparer.OrdinalIgnoreCase);
        vals[n] = v;
        return this;
    }
    public bool KeyExists(RegistryRoot r, string k) => Keys.ContainsKey(K(r, k));
    public IReadOnlyList<string> GetSubKeyNames(RegistryRoot r, string k) => [];
    public IReadOnlyList<string> GetValueNames(RegistryRoot r, string k) => Keys.TryGetValue(K(r, k), out var v) ? [.. v.Keys] : [];
    public object? GetValue(RegistryRoot r, string k, string n) => Keys.TryGetValue(K(r, k), out var v) && v.TryGetValue(n, out var o) ? o : null;
    public void SetValue(RegistryRoot r, string k, string n, object v, RegistryValueType t) => Set(r, k, n, v);
    public void DeleteValue(RegistryRoot r, string k, string n) { if (Keys.TryGetValue(K(r, k), out var v)) v.Remove(n); }
    /// <summary>
    /// Removes only the entry for that exact path; entries stored under longer paths are left in
    /// place.
    /// </summary>
    public void DeleteKeyTree(RegistryRoot r, string k) => Keys.Remove(K(r, k));
}

