using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Telefon bağlantısının kendinden imzalı sertifikası. Sertifika ve özel
/// anahtar yapılandırma dizininde PEM olarak saklanıyor; anahtar dosyası
/// yalnız geçerli kullanıcıya açık.
/// </summary>
public static class PhoneLinkCertificate
{
    public const string CertificateFileName = "telefon-sertifika.pem";
    public const string KeyFileName = "telefon-anahtar.pem";

    /// <summary>
    /// Elde geçerli bir sertifika varsa onu, yoksa ya da okunamıyorsa
    /// yenisini üretir.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string configDir, TimeProvider? time = null)
    {
        string certPath = Path.Combine(configDir, CertificateFileName);
        string keyPath = Path.Combine(configDir, KeyFileName);
        // Both files must exist; with either one missing a fresh pair is generated, so a lone
        // certificate or key is never reused.
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            try
            {
                X509Certificate2 loaded = X509Certificate2
                    .CreateFromPemFile(certPath, keyPath);
                // Only an ECDSA certificate with its private key is accepted; any other file pair
                // is disposed here and replaced below.
                if (loaded.HasPrivateKey && loaded.GetECDsaPublicKey() is not null)
                {
                    // Permissions are tightened again on every load, so a key file that was
                    // loosened outside the program is restricted on next start.
                    PrivateFile.Restrict(keyPath);
                    return loaded;
                }
                loaded.Dispose();
            }
            catch (Exception ex) when (ex is CryptographicException
                or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Okunamayan dosya: aşağıda yenisi üretiliyor.
            }
        }
        return Create(configDir, time);
    }

    public static X509Certificate2 Create(string configDir, TimeProvider? time = null)
    {
        Directory.CreateDirectory(configDir);
        // The injected clock lets tests fix the validity window; without one the system UTC time
        // is used.
        DateTimeOffset now = (time ?? TimeProvider.System).GetUtcNow();

        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            "CN=Vallevan", key, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(
                    false, false, pathLengthConstraint: 0, critical: true),
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature, critical: true),
            },
        };
        // TLS sunucu kimlik doğrulaması.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));

        using X509Certificate2 created = request.CreateSelfSigned(
            now.AddDays(-1),
            now.AddYears(20));

        // The key is written before the certificate, so an interrupted write leaves no certificate
        // without a key; the load path then regenerates both.
        string keyPem = key.ExportPkcs8PrivateKeyPem();
        PrivateFile.WriteAllText(
            Path.Combine(configDir, KeyFileName),
            keyPem);
        File.WriteAllText(
            Path.Combine(configDir, CertificateFileName),
            created.ExportCertificatePem());

        // The disposed ephemeral certificate is not returned; the result is rebuilt from the same
        // PEM text so it carries the exported key and matches what was saved.
        return X509Certificate2.CreateFromPem(
            created.ExportCertificatePem().AsSpan(), keyPem.AsSpan());
    }

    /// <summary>
    /// Sunucunun TLS tarafında kullanılan sertifika. Windows'ta özel anahtar
    /// TLS yığını tarafından kullanılabilsin diye sertifika PFX üzerinden
    /// yeniden yükleniyor; diğer sistemlerde olduğu gibi dönüyor.
    /// </summary>
    public static X509Certificate2 ForServer(X509Certificate2 cert)
    {
        if (!OperatingSystem.IsWindows())
        {
            return cert;
        }

        // The PFX bytes hold the private key, so they are zeroed in finally even if loading
        // throws.
        byte[] exported = cert.Export(X509ContentType.Pfx);
        try
        {
            return X509CertificateLoader.LoadPkcs12(
                exported,
                password: null,
                X509KeyStorageFlags.UserKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(exported);
        }
    }

    public static string Fingerprint(X509Certificate2 cert)
    {
        // The hash covers the DER encoding, so the same certificate always yields the same
        // 64-character hex string.
        byte[] hash = SHA256.HashData(cert.RawData);
        return Convert.ToHexString(hash); // büyük harf, ayraçsız
    }

    /// <summary>
    /// Parmak izinin ilk 16 hanesini dörderli gruplar hâlinde verir; daha
    /// kısa bir parmak izi olduğu gibi döner.
    /// </summary>
    public static string ShortFingerprint(string fingerprint)
    {
        // Spaces and colons are dropped first, so "ab:cd..." and "ABCD..." give the same result;
        // for example a 64-hex fingerprint becomes "ABCD EF01 2345 6789".
        string hash = fingerprint
            .Replace(" ", "")
            .Replace(":", "")
            .ToUpperInvariant();
        if (hash.Length < 16)
        {
            return hash;
        }
        // Sixteen characters plus three separators is exactly 19.
        var groups = new System.Text
            .StringBuilder(19);
        for (int start = 0; start < 16; start += 4)
        {
            if (start > 0)
            {
                groups.Append(' ');
            }
            groups.Append(hash, start, 4);
        }
        return groups.ToString();
    }
}
