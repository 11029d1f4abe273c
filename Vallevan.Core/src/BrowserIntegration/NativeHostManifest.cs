/*
 * Builds and reads the JSON manifest a browser uses to start the native messaging host. Build
 * writes the host name, description, executable path and stdio type, then either an
 * allowed_origins list or a single allowed_extensions entry depending on browser family. Read
 * returns the name and path from existing manifest text, or null when the text is not an object
 * with string name and path values.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>Tarayıcının yerel-ana-bilgisayar manifesti — her tarayıcı aracına ayrı.</summary>
public static class NativeHostManifest
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // dize yolu olduğu gibi kalsın
    };

    /// <summary>Manifesti üretir — her zaman sonunda yeni satır vardır.</summary>
    /// <param name="family">Tarayıcının ailesi: Chrome ya Firefox.</param>
    /// <param name="hostPath">Aracın tam yolu.</param>
    public static string Build(BrowserFamily family, string hostPath)
    {
        // Null, empty and whitespace-only paths are rejected before anything is written.
        if (string.IsNullOrWhiteSpace(hostPath))
            throw new ArgumentException("Aracın yolu boş.", nameof(hostPath));

        using MemoryStream stream = new();
        // The writer must be disposed, which flushes it, before the stream is read below, hence
        // the inner using block.
        using (Utf8JsonWriter w = new(stream, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteString("name", "com.evvozo.vallevan");
            w.WriteString("description", "Vallevan - browser downloads to Vallevan's download manager");
            w.WriteString("path", hostPath);
            w.WriteString("type", "stdio");

            // Only Chromium gets allowed_origins; every other family value takes the Firefox-style
            // branch.
            if (family == BrowserFamily.Chromium)
            {
                w.WriteStartArray("allowed_origins");
                foreach (string origin in BrowserIntegrationIds.AllowedOrigins)
                    w.WriteStringValue(origin);
                w.WriteEndArray();
            }
            else
            {
                w.WriteStartArray("allowed_extensions");
                w.WriteStringValue("vallevan@evvozo.com");
                w.WriteEndArray();
            }

            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Mevcut bir manifesti okur — ad ile uygulama yolunu döndürür. Okunamayan ya da beklenmedik
    /// biçimdeki bir dosya <c>null</c> döndürür.
    /// </summary>
    public static (string Name, string Path)? Read(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Extra properties are ignored; only a missing or non-string name or path, or a
            // non-object root, yields null.
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            if (!root.TryGetProperty("name", out JsonElement name) || name.ValueKind != JsonValueKind.String)
                return null;
            if (!root.TryGetProperty("path", out JsonElement path) || path.ValueKind != JsonValueKind.String)
                return null;

            // Both values were checked to be strings, so GetString cannot return null here.
            return (name.GetString()!, path.GetString()!);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
