using System.Globalization;

namespace Vallevan.Windows.Platform;

/// <summary>Typed reads over <see cref="IRegistry"/>.</summary>
public static class RegistryExtensions
{
    /// <summary>A string value (multi-strings joined by new lines); null when missing or not text.</summary>
    public static string? GetString(this IRegistry registry, RegistryRoot root, string key, string name)
        => registry.GetValue(root, key, name) switch
        {
            string s => s,
            string[] lines => string.Join("\n", lines),
            _ => null,
        };

    /// <summary>A DWORD value; numeric text is accepted too. Null when missing or not a number.</summary>
    public static int? GetInt32(this IRegistry registry, RegistryRoot root, string key, string name)
        => registry.GetValue(root, key, name) switch
        {
            int i => i,
            uint u => unchecked((int)u),
            long l => unchecked((int)l),
            string s when int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) => v,
            _ => null,
        };

    public static bool ValueExists(this IRegistry registry, RegistryRoot root, string key, string name)
        => registry.GetValueNames(root, key).Contains(name, StringComparer.OrdinalIgnoreCase);
}
