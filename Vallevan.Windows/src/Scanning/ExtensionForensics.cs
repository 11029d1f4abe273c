using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// One installed browser extension — manifest name / version / id and the
/// profile it was found in.
/// </summary>
public sealed record BrowserExtension(
    string Browser,
    string Profile,
    string Name,
    string Id,
    string Version,
    string Path,
    bool Enabled,
    bool IsFirefox);

/// <summary>
/// Static List-of-Browser entry; the key names are the wire
/// contract.
/// </summary>
public sealed record BrowserDefinition(
    string Name,
    string Key,
    string UserDataDir,
    string[] ProcessNames,
    string ExeName,
    string[] KnownExePaths,
    string ExtensionsUrl,
    bool IsFirefox = false);

/// <summary>Filesystem seam keeping the manifest walker testable.</summary>
public sealed record ExtensionFileSystem(
    Func<string, IEnumerable<string>> ListDirectories,
    Func<string, string?> ReadText,
    Func<string, bool> FileExists)
{
    /// <summary>
    /// Production file system: I/O and access errors become an empty listing or a null read, so one
    /// locked folder cannot abort the walk.
    /// </summary>
    public static ExtensionFileSystem Real() =>
        new(
            dir =>
            {
                try
                {
                    // The listing is materialised with ToList inside the try, so enumeration
                    // errors are caught here rather than later in the caller.
                    return Directory.Exists(dir)
                        ? Directory.EnumerateDirectories(dir).ToList()
                        : [];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return [];
                }
            },
            path =>
            {
                try
                {
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            },
            File.Exists);

    /// <summary>Test double backed by a flat path -> content map: directories
    /// are derived from the file keys, reads return the stored text.</summary>
    public static ExtensionFileSystem Fake(IReadOnlyDictionary<string, string> files)
    {
        // The map is copied with a case-insensitive comparer so lookups match Windows path casing.
        var map = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase);
        return new(
            dir =>
            {
                // Trimming then re-adding one backslash lets "C:\a" and "C:\a\" list the same
                // children.
                var prefix = dir.TrimEnd('\\') + "\\";
                // Keys directly under the prefix are files, not directories. Example: with
                // "C:\a\b\m.json", listing "C:\a" yields "C:\a\b".
                return map.Keys
                    .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(k => k[prefix.Length..])
                    .Where(rest => rest.Contains('\\'))
                    .Select(rest => prefix + rest[..rest.IndexOf('\\')])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            },
            p => map.TryGetValue(p, out var v) ? v : null,
            map.ContainsKey);
    }
}
