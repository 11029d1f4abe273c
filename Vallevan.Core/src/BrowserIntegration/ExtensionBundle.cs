/*
 * Carries the browser extension inside the assembly as embedded resources and unpacks it into one
 * folder per variant. Resource names are normalized to '/' and filtered by the src prefix to give
 * the file list; each variant's manifest is a separate resource. Fingerprint hashes that list, the
 * file bytes and the manifest. Prepare writes the fingerprint into a stamp file, so IsCurrent can
 * later skip rewriting an unchanged folder. Prepare builds each new copy in a sibling ".yeni"
 * folder before it replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Gömülü eklentinin hangi tarayıcı ailesi için hazırlanacağı.
/// </summary>

/// <summary>
/// Tarayıcı eklentisi kodu derlemeye gömülü kaynak olarak taşınır ve
/// gerektiğinde bir klasöre çıkarılır.
/// </summary>
public static class ExtensionBundle
{
    public const string ResourcePrefix = "Vallevan.BrowserExtension/";
    public const string StampFileName = ".vallevan-paket";
    private const string SourcePrefix = ResourcePrefix + "src/";

    /// <summary>
    /// Resources are always read from the assembly that defines this class.
    /// </summary>
    private static Assembly Assembly => typeof(ExtensionBundle).Assembly;

    /// <summary>
    /// Chromium maps to "chromium" and every other variant value maps to "firefox"; the result
    /// names both the output subfolder and the manifest resource.
    /// </summary>
    public static string FolderName(ExtensionVariant variant) => variant == ExtensionVariant.Chromium
        ? "chromium"
        : "firefox";

    /// <summary>
    /// For example, a non-Chromium variant gives "Vallevan.BrowserExtension/manifest.firefox.json".
    /// </summary>
    public static string ManifestResource(ExtensionVariant variant)
        => ResourcePrefix + "manifest." + FolderName(variant) + ".json";

    /// <summary>Gömülü eklenti dosyalarının göreli yolları (/ ile ayrılmış, sıralı).</summary>
    public static IReadOnlyList<string> Files()
    {
        // Names are normalized before the prefix test, so resources embedded with backslashes
        // still match. The ordinal sort gives the stable order that Fingerprint relies on.
        var list = new List<string>();
        list.AddRange(Assembly.GetManifestResourceNames()
            .Select(Normalize)
            .Where(n => n.StartsWith(SourcePrefix, StringComparison.Ordinal))
            .Select(n => n.Substring(SourcePrefix.Length))
            .Order(StringComparer.Ordinal));
        return list.AsReadOnly();
    }

    /// <summary>
    /// Returns null when no resource of that name exists.
    /// </summary>
    public static byte[]? Read(string relativePath)
        => ReadResource(SourcePrefix + relativePath);

    /// <summary>
    /// Unlike Read, a missing manifest throws, because Fingerprint and Prepare both need it.
    /// </summary>
    public static string Manifest(ExtensionVariant variant)
        => Encoding.UTF8.GetString(
            ReadResource(ManifestResource(variant))
            ?? throw new InvalidOperationException("Eklenti manifesti gömülü değil."));

    /// <summary>
    /// Gömülü eklentinin kimliği: aynı dosyalar ve manifest aynı değeri
    /// üretir. Eklenti klasöründeki damga dosyasıyla karşılaştırılır.
    /// </summary>
    public static string Fingerprint(ExtensionVariant variant)
    {
        // Ends each path with a newline before its bytes are added.
        static void Feed(IncrementalHash hash, string text)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(text + "\n"));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var relative in Files())
        {
            Feed(hash, relative);
            // Every name from Files comes from the same resource list that Read searches.
            hash.AppendData(Read(relative)!);
        }
        // The manifest is hashed last, so the two variants get different fingerprints even though
        // they share the same source files.
        hash.AppendData(Encoding.UTF8.GetBytes(Manifest(variant)));
        // Keeps the first 24 hex characters (96 bits) of the SHA-256 digest, lower-cased; Prepare
        // writes this exact string to the stamp.
        return Convert.ToHexString(hash.GetHashAndReset())[..24].ToLowerInvariant();
    }

    /// <summary>
    /// A folder is current only when &lt;root&gt;/&lt;folder&gt; has manifest.json and a stamp
    /// whose trimmed text equals the fingerprint; Trim drops the newline that Prepare appends. I/O
    /// or access errors count as not current.
    /// </summary>
    public static bool IsCurrent(string extensionRoot, ExtensionVariant variant)
    {
        var directory = Path.Combine(extensionRoot, FolderName(variant));
        var stamp = Path.Combine(directory, StampFileName);
        try
        {
            return File.Exists(Path.Combine(directory, "manifest.json"))
                && File.Exists(stamp)
                && File.ReadAllText(stamp).Trim() == Fingerprint(variant);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Klasör güncelse olduğu gibi döner; değilse dosyalar önce geçici
    /// `.yeni` klasörüne yazılır, ardından eski klasör silinip yerine taşınır.
    /// Dönüş: tarayıcının paketlenmemiş eklenti olarak yükleyebileceği klasör.
    /// </summary>
    public static string Prepare(string extensionRoot, ExtensionVariant variant)
    {
        var directory = Path.Combine(extensionRoot, FolderName(variant));
        if (IsCurrent(extensionRoot, variant))
        {
            return directory;
        }

        // A staging folder left by an interrupted earlier run is deleted first, so none of its
        // files end up in the new copy.
        var staging = directory + ".yeni";
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);
        foreach (var relative in Files())
        {
            // Files whose resolved path falls outside the staging folder are not written. Adding
            // the separator stops a sibling such as "chromium.yeni2" from passing the prefix test.
            var target = Path.GetFullPath(Path.Combine(staging, relative));
            if (target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                var parent = Path.GetDirectoryName(target)!;
                Directory.CreateDirectory(parent);
                File.WriteAllBytes(target, Read(relative)!);
            }
        }
        // Written after the source files, so the variant's manifest replaces any same-named file
        // from the shared sources.
        File.WriteAllText(Path.Combine(staging, "manifest.json"), Manifest(variant));
        // The stamp goes in only after all other files are in staging.
        File.WriteAllText(Path.Combine(staging, StampFileName), Fingerprint(variant) + "\n");

        // The old folder is removed only once staging is complete; Directory.Move would fail if
        // the target still existed.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
        Directory.Move(staging, directory);
        return directory;
    }

    /// <summary>
    /// Scans all resource names and takes the first whose normalized form equals logicalName.
    /// Returns null if none matches or no stream can be opened.
    /// </summary>
    private static byte[]? ReadResource(string logicalName)
    {
        var actual = Assembly.GetManifestResourceNames()
            .FirstOrDefault(n => Normalize(n) == logicalName);
        if (actual is null)
        {
            return null;
        }
        using var stream = Assembly.GetManifestResourceStream(actual);
        if (stream is null)
        {
            return null;
        }
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Kaynak adlarındaki `\` ayraçları `/` yapılır.
    /// </summary>
    private static string Normalize(string resourceName)
        => resourceName.Replace('\\', '/');
}
