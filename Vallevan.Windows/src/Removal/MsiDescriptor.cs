using System.Text;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Decoder for the packed compressed-GUID form Windows Installer records in advertised descriptors:
/// twenty characters in base 85, four groups of five characters, each group one little-endian word.
/// </summary>
public static class MsiDescriptor
{
    /// <summary>
    /// The eighty-five-character alphabet of the packed form. The encoder and the decoder must agree
    /// on it exactly.
    /// </summary>
    private const string Alphabet =
        "!$%&'()*+,-.0123456789=?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[]^_`abcdefghijklmnopqrstuvwxyz{}~";

    /// <summary>A packed GUID is always exactly this long.</summary>
    private const int PackedLength = 20;

    /// <summary>
    /// The product code out of a descriptor's first twenty characters, uppercased and braced. Null when
    /// the text is too short or not packed at all.
    /// </summary>
    public static string? ProductCode(string descriptor)
    {
        // A descriptor may carry more after the packed code, so only its length is checked here
        // and the first twenty characters are taken.
        if (string.IsNullOrEmpty(descriptor) || descriptor.Length < PackedLength)
            return null;
        return Decode(descriptor.AsSpan(0, PackedLength));
    }

    /// <summary>
    /// The packed form back to a braced, uppercased GUID — the inverse of <see cref="Encode"/>, four
    /// five-character groups of base 85 reassembled into sixteen bytes. Null for anything either corrupt
    /// or simply not a packed GUID.
    /// </summary>
    public static string? Decode(ReadOnlySpan<char> packed)
    {
        if (packed.Length != PackedLength)
            return null;
        Span<byte> bytes = stackalloc byte[16];
        for (var group = 0; group < 4; group++)
        {
            // Digits come least significant first, so the first character of a group is multiplied
            // by 1 and the fifth by 85 to the fourth power.
            ulong value = 0, power = 1;
            for (var i = 0; i < 5; i++)
            {
                int digit = Alphabet.IndexOf(packed[group * 5 + i]);
                if (digit < 0)
                    return null;                            // not a descriptor at all
                value += (ulong)digit * power;
                power *= 85;
            }
            // Five base-85 digits reach about 4.4 billion, above uint.MaxValue, so an out-of-range
            // group marks corrupt text.
            if (value > uint.MaxValue)
                return null;            // a group is the four bytes of one little-endian uint — always those

            var word = (uint)value;
            // Bytes go back in the little-endian order Encode read them, which keeps Decode and
            // Encode exact inverses.
            bytes[group * 4]     = (byte)word;
            bytes[group * 4 + 1] = (byte)(word >> 8);
            bytes[group * 4 + 2] = (byte)(word >> 16);
            bytes[group * 4 + 3] = (byte)(word >> 24);
        }
        // The Guid constructor reads these sixteen bytes in the same layout TryWriteBytes wrote,
        // so Encode then Decode returns the original value.
        return "{" + new Guid(bytes).ToString("D").ToUpperInvariant() + "}";
    }

    /// <summary>
    /// A GUID in the packed form — sixteen bytes as four little-endian words, each written as five
    /// base-85 digits least-significant first. The round-trip half of <see cref="Decode"/>.
    /// </summary>
    public static string Encode(Guid guid)
    {
        Span<byte> bytes = stackalloc byte[16];
        guid.TryWriteBytes(bytes);   // .NET's mixed-endian layout: exactly the four little-endian words Windows Installer reverses
        var packed = new char[PackedLength];
        for (var group = 0; group < 4; group++)
        {
            uint word = bytes[group * 4] | (uint)bytes[group * 4 + 1] << 8
                      | (uint)bytes[group * 4 + 2] << 16 | (uint)bytes[group * 4 + 3] << 24;
            for (var i = 0; i < 5; i++)
            {
                // Five digits always cover a uint, since 85 to the fifth power exceeds 2 to the
                // 32nd, so no remainder is lost.
                packed[group * 5 + i] = Alphabet[(int)(word % 85)];
                word /= 85;
            }
        }
        return new string(packed);
    }
}
