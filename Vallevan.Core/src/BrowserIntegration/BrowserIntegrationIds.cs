using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Yerel araca ve tarayici manifestlerine gomulen kimlikler.
/// </summary>
public static class BrowserIntegrationIds
{
    /// <summary>Native messaging manifest'indeki <c>name</c> alani ve anahtarin yolu.</summary>
    public const string HostName = "com.evvozo.vallevan";

    /// <summary>
    /// This text is written into the manifests as their description field.
    /// </summary>
    public const string HostDescription = "Vallevan - browser downloads to Vallevan's download manager";

    /// <summary>Eklentiyi magazasiz yuklemek icin manifeste gomulen <c>key</c>.</summary>
    public const string ChromiumExtensionKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArh1siRSBcvMcFmwYoVg851rmguzsQVa5IvrscKZPa7/l3vs4d6oNJaiQF7LrvinfZZWT+96R4iz7f6jcgWXPVgGOgPpYSwNacktoOFzP+Imn6UYsTPJ4PL0rEQ/zzFDRNPsDHOcv3Sra/Mk62Q8OhRnfrI6tFsbsBNhHoAcPYP8gVtjnNbqOF4ne5aiSMtel5FUfBqlMJ6B8toLkpmu1dDEVUBjPSaqwbJW/z/zTJ/smpvp+Nbrm+Ntzbkl2suN2k/HBqyFxKfL286g03wbq71wviAH1gakYoH8aKLVQmo0EN0HLbTHwH1GVJ9E6FAXUhvRkQNcvhByoZeSTJdUcnwIDAQAB";

    /// <summary>Chromium eklentisinin beklenen kimligi (bu key'den turer).</summary>
    public const string ChromiumExtensionId = "dohgolimdpokdagfdmojckdigpmchagb";

    /// <summary>Firefox eklentisinin kimligi.</summary>
    public const string FirefoxExtensionId = "vallevan@evvozo.com";

    /// <summary>Magaza yayinlarinin chromium kimlikleri; su an bos.</summary>
    public static readonly IReadOnlyList<string> StoreChromiumExtensionIds = Array.Empty<string>();

    /// <summary>Manifest'teki izinli kaynaklar: her chromium kimligi icin bir <c>chrome-extension://</c> kaynagi.</summary>
    public static IReadOnlyList<string> AllowedOrigins => new[] { ChromiumExtensionId }
        .Concat(StoreChromiumExtensionIds)
        .Distinct()
        .Select(id => $"chrome-extension://{id}/")
        .ToList();

    /// <summary>
    /// Base64 acik anahtardan chromium kimligi (sha256 ilk 16 bayt, her nibble
    /// 'a'-'p' arasi bir harfe). Gecersiz base64'te null.
    /// </summary>
    public static string? ChromiumIdFromKey(string base64PublicKey)
    {
        byte[] der;
        try { der = Convert.FromBase64String(base64PublicKey); }
        catch (FormatException) { return null; }
        // The Chromium ID comes from the key: the first 16 bytes of its SHA-256 hash, each nibble
        // mapped to 'a'+n. A byte 0x3F gives "dp", and 16 bytes give 32 characters.
        var digest = SHA256.HashData(der);
        var characters = new char[32];
        for (var i = 0; i < 16; i++)
        {
            characters[2 * i] = (char)('a' + (digest[i] >> 4));
            characters[2 * i + 1] = (char)('a' + (digest[i] & 0x0F));
        }
        return new string(characters);
    }

    /// <summary>32 karakter ve yalniz 'a'-'p' harfleri mi.</summary>
    public static bool IsChromiumExtensionId(string? id)
        => id is { Length: 32 } && id.All(c => c >= 'a' && c <= 'p');
}
