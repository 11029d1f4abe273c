using System.Buffers.Binary;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Crash-dump file header (saf byte ayrıştırma — G/Ç yok, test edilir).
/// Klasik dump: "PAGE" + "DUMP" (32-bit) / "DU64" (64-bit) imzası; mavi ekranı
/// tetikleyen hata kodu ilk alanlardan.
/// </summary>
public static class KernelDumpHeader
{
    /// <summary>DU64 başlığı için gereken minimum bayt.</summary>
    public const int BytesNeeded = 96;

    /// <summary>
    /// Başlığı çözümler; "PAGE" imzası yoksa veya başlık kısaysa <c>null</c>.
    /// </summary>
    public static KernelDumpInfo? Parse(ReadOnlySpan<byte> header)
    {
        // "PAGE" must sit in bytes 0–3 and the 4-byte kind tag in bytes 4–7, so anything shorter
        // than 8 bytes is rejected before either is read.
        if (header.Length < 8 || !Is(header, 0, "PAGE"))
        {
            return null;
        }

        if (Is(header, 4, "DU64"))
        {
            // The last parameter ends at 64 + 3×8 + 8 = 96, which is why BytesNeeded is 96.
            if (header.Length < BytesNeeded)
            {
                return null;
            }
            uint code = BinaryPrimitives.ReadUInt32LittleEndian(header[56..]);
            var parameters = new ulong[4];
            for (var i = 0; i < 4; i++)
            {
                // 64-bit parameters are four consecutive 8-byte little-endian values at offsets
                // 64, 72, 80 and 88.
                parameters[i] = BinaryPrimitives.ReadUInt64LittleEndian(header[(64 + (i * 8))..]);
            }
            return new KernelDumpInfo(true, code, parameters);
        }

        if (Is(header, 4, "DUMP"))
        {
            // The 32-bit layout needs 60 bytes: 44 + 3×4 + 4 = 60 covers the last parameter.
            if (header.Length < 60)
            {
                return null;
            }
            uint code = BinaryPrimitives.ReadUInt32LittleEndian(header[40..]);
            var parameters = new ulong[4];
            for (var i = 0; i < 4; i++)
            {
                // 32-bit parameters are 4 bytes each, widened to ulong so both layouts return the
                // same shape.
                parameters[i] = BinaryPrimitives.ReadUInt32LittleEndian(header[(44 + (i * 4))..]);
            }
            return new KernelDumpInfo(false, code, parameters);
        }

        return null;
    }

    /// <summary>
    /// Callers must ensure offset + ascii.Length fits in data; the length checks above guarantee
    /// this.
    /// </summary>
    private static bool Is(ReadOnlySpan<byte> data, int offset, string ascii)
    {
        for (var i = 0; i < ascii.Length; i++)
        {
            if (data[offset + i] != (byte)ascii[i])
            {
                return false;
            }
        }
        return true;
    }
}
