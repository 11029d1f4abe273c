/*
 * Backs manifest access with the real disk. Reads give null for a missing file. Writes go through
 * StateFile.Write, and its error message becomes an IOException that the service reports as
 * Failed.
 */
using System.IO;
using Vallevan.Core.Settings;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// <see cref="IManifestFileSystem"/>'in gercek <c>File</c>/<c>Directory</c>
/// uygulamasi.
/// </summary>
public sealed class ManifestFileSystem : IManifestFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public string? ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public void WriteText(string path, string content)
    {
        var error = StateFile.Write(path, content);
        if (error is not null)
            throw new IOException(error);
    }

    /// <summary>
    /// Returns false when there was no file, so callers count only real deletions.
    /// </summary>
    public bool Delete(string path)
    {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}
