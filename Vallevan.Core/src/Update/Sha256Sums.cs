using System.IO;
using System.Security.Cryptography;

namespace Vallevan.Core.Update;

/// <summary>
/// SHA256SUMS dosyasını ayrıştırır; her satırda 64 onaltılık basamak, bir boşluk ve
/// dosya adı bulunur (adın önünde isteğe bağlı boşluk ya da "*"). Aynı dosya
/// iki kez farklı toplamla listelenirse o dosya sonuçtan çıkarılır.
/// </summary>
public static class Sha256Sums
{
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var sums = new Dictionary<string, string>(StringComparer.Ordinal);
        var conflicted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Needs at least 64 hex digits, a space and one name character, so shorter or
            // malformed lines are skipped silently.
            if (line.Length < 66 || !IsHex(line[..64]) || line[64] != ' ')
                continue;
            var name = line[65..];
            // Drops one leading space or "*", covering the text-mode and binary-mode forms of the
            // line.
            if (name.StartsWith(' ') || name.StartsWith('*'))
                name = name[1..];
            name = name.TrimEnd();
            // "./name" and "name" map to the same key.
            if (name.StartsWith("./", StringComparison.Ordinal))
                name = name[2..];
            if (name.Length == 0)
                continue;
            // Hashes are stored lowercase, so mixed-case entries for the same file compare equal.
            var hash = line[..64].ToLowerInvariant();
            // A later identical duplicate is harmless; a differing one marks the name, and it is
            // removed after the loop even if a third line agrees.
            if (sums.TryGetValue(name, out var previous) && previous != hash)
                conflicted.Add(name);
            sums[name] = hash;
        }
        foreach (var name in conflicted)
            sums.Remove(name);
        return sums;
    }

    public static bool IsHex(string? s) => s is not null && s.Length == 64 && s.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Both sides must be 64 hex digits; case is ignored, so an empty or truncated expected value
    /// never matches.
    /// </summary>
    public static bool Matches(string expected, string actual) =>
        IsHex(expected) && IsHex(actual) && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Aynı seferda dosyaya da yazar; indirmeyle denetim toplamını aynı okuma akışından alırsak
    /// ikinci geçiş ve TOCTOU aralığı kalmaz.
    /// </summary>
    public static async Task<string> HashAsync(Stream source, Stream? copyTo, CancellationToken ct,
                                               Action<long>? onBytes = null)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // 81920 bytes stays under the large-object-heap threshold.
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            if (copyTo is not null)
                await copyTo.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, read), ct).ConfigureAwait(false);
            total += read;
            // Reports the running total, not the size of this chunk.
            onBytes?.Invoke(total);
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }
}
