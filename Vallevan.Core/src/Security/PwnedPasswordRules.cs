using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Vallevan.Core.Security;

/// <summary>
/// The range-API contract: SHA-1 the password locally, send only its first 5 hex characters,
/// match our 35-character suffix against the response. The password never crosses the network.
/// Every request carries Add-Padding=true; padding entries come back with a count of 0.
/// </summary>
public static class PwnedPasswordRules
{
    public const string RangeUrl = "https://api.pwnedpasswords.com/range/";
    public const int PrefixLength = 5;
    public const int SuffixLength = 35;
    public const string PaddingHeader = "Add-Padding";
    public const string PaddingValue = "true";
    public const int MaxResponseBytes = 1 << 20;

    const string Hex = "0123456789ABCDEF";

    /// <summary>
    /// Pinned arrays are never moved by the GC, so wiping one clears the only copy of its contents.
    /// </summary>
    public static T[] Pinned<T>(int length) where T : unmanaged => GC.AllocateArray<T>(length, pinned: true);

    /// <summary>SHA-1 over the password's UTF-8 bytes; the intermediate buffer is wiped.</summary>
    public static byte[] Sha1(ReadOnlySpan<char> password)
    {
        // Worst-case size, so GetBytes cannot run out of room; n below is the real length.
        byte[] utf8 = Pinned<byte>(Encoding.UTF8.GetMaxByteCount(password.Length));
        try
        {
            int n = Encoding.UTF8.GetBytes(password, utf8);
            byte[] digest = Pinned<byte>(20);
            SHA1.HashData(utf8.AsSpan(0, n), digest);
            return digest;
        }
        finally
        {
            Wipe(utf8);
        }
    }

    /// <summary>Uppercase hex, the form the API uses.</summary>
    public static char[] HexChars(ReadOnlySpan<byte> digest)
    {
        char[] hex = Pinned<char>(digest.Length * 2);
        for (int i = 0; i < digest.Length; i++)
        {
            // High nibble first: byte 0xAB becomes 'A' then 'B', so 20 digest bytes give 40
            // characters.
            hex[i * 2] = Hex[digest[i] >> 4];
            hex[i * 2 + 1] = Hex[digest[i] & 0xF];
        }
        return hex;
    }

    /// <summary>The 40 hex characters of the digest, split 5 | 35.</summary>
    public static HashParts Split(ReadOnlySpan<char> password)
    {
        byte[] digest = Sha1(password);
        char[]? hex = null;
        try
        {
            hex = HexChars(digest);
            char[] suffix = Pinned<char>(SuffixLength);
            // Characters 5 to 39 of the 40 form the suffix; only the 5-character prefix ever
            // becomes a string.
            hex.AsSpan(PrefixLength).CopyTo(suffix);
            return new HashParts(new string(hex, 0, PrefixLength), suffix);
        }
        finally
        {
            // Runs even if hex conversion throws, so neither the digest nor its full hex outlives
            // this call.
            Wipe(digest);
            if (hex is not null)
            {
                Wipe(hex);
            }
        }
    }

    public static Uri RangeUri(string prefix)
    {
        // Only a 5-character hex prefix can reach the URL, uppercased to the API's form.
        if (prefix.Length != PrefixLength || !prefix.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Geçersiz önek.", nameof(prefix));
        }
        return new(RangeBase + prefix.ToUpperInvariant());
    }

    /// <summary>The range address in use: <see cref="RangeUrl"/>, or a stand-in on this machine given in
    /// <c>VALLEVAN_PAROLA_ARALIGI</c>.</summary>
    public static string RangeBase => Network.LoopbackTargets.Address("VALLEVAN_PAROLA_ARALIGI", RangeUrl);

    const char Colon = ':';

    /// <summary>The count for <paramref name="suffix"/> in a range response: 0 when absent,
    /// null when the response holds no valid "suffix:count" line at all.</summary>
    public static long? CountFor(string response, ReadOnlySpan<char> suffix)
    {
        if (suffix.Length != SuffixLength)
        {
            return null;
        }
        int hexValid = 0;
        long? count = null;
        foreach (ReadOnlySpan<char> line in response.AsSpan().EnumerateLines())
        {
            ReadOnlySpan<char> trimmed = line.Trim();
            int i = trimmed.IndexOf(Colon);
            // A line counts only with its colon at exactly index 35, a plain unsigned decimal
            // count and a hex suffix; anything else is ignored.
            if (i != SuffixLength || !long.TryParse(trimmed[(i + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long c) || !IsHex(trimmed[..SuffixLength]))
            {
                continue;
            }
            // Padding lines (count 0) are valid too, so a padded reply without our suffix yields
            // 0, not null.
            hexValid++;
            // First match wins; case is ignored so lowercase hex in a reply still matches.
            if (count is null && trimmed[..SuffixLength].Equals(suffix, StringComparison.OrdinalIgnoreCase))
            {
                count = c;
            }
        }
        return hexValid == 0 ? null : count ?? 0;
    }

    static bool IsHex(ReadOnlySpan<char> s)
    {
        foreach (char c in s)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    public static void Wipe(char[] chars) => System.Array.Clear(chars);

    public static void Wipe(byte[] bytes) => CryptographicOperations.ZeroMemory(bytes);

    /// <summary>The probe's two halves: the 5-hex prefix is sent; Dispose wipes the suffix.</summary>
    public sealed class HashParts(string prefix, char[] suffix) : IDisposable
    {
        public string Prefix { get; } = prefix;
        public char[] Suffix { get; } = suffix;
        /// <summary>
        /// Only the suffix is wiped; the prefix has already been sent.
        /// </summary>
        public void Dispose() => Wipe(Suffix);
    }
}
