using System.Security.Cryptography;
using System.Text;

namespace Vallevan.Core.PhoneLink;

/// <summary>Bearer tokens handed to paired phones; only their hash is stored.</summary>
public static class PhoneTokens
{
    /// <summary>A fresh random token of <see cref="PhoneLinkProtocol.TokenBytes"/> bytes, base64url without padding.</summary>
    public static string New() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(PhoneLinkProtocol.TokenBytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Lower-case hex SHA-256 of the token, as kept in <see cref="PairedPhone.TokenHash"/>.</summary>
    public static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>Compares a presented token with a stored hash in constant time.</summary>
    public static bool Matches(string token, string tokenHash) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(token)), Encoding.ASCII.GetBytes(tokenHash));
}
