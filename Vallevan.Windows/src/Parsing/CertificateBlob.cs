using System.Buffers.Binary;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// A serialized certificate bundle is one or more property records: each
/// record is a 32-bit id, a 32-bit flag and a 32-bit length, followed by its
/// data, and the certificate itself is the record whose id is 32.
/// </summary>
public static class CertificateBlob
{
    /// <summary>CERT_CERT_PROP_ID.</summary>
    public const int CertificatePropertyId = 32;

    /// <summary>
    /// The certificate bytes from a serialized bundle, or <c>null</c> when no
    /// certificate record can be read from the blob.
    /// </summary>
    public static byte[]? ExtractCertificate(byte[]? blob)
    {
        if (blob is null) return null;

        var buffer = blob.AsSpan();
        var offset = 0;
        // Each record needs its 12-byte header in full; trailing bytes shorter than a header are
        // ignored.
        while (offset + 12 <= buffer.Length)
        {
            var id = BinaryPrimitives.ReadInt32LittleEndian(buffer[offset..]);
            // The flag at offset+4 is skipped; only the id and the length decide the result.
            var length = BinaryPrimitives.ReadInt32LittleEndian(buffer[(offset + 8)..]);
            offset += 12;

            // A negative length or one that runs past the end makes the whole blob unreadable; the
            // loop does not resync. Comparing against the bytes remaining avoids overflowing
            // offset + length.
            if (length < 0 || length > buffer.Length - offset) return null;
            // The first record with id 32 wins; any later certificate records are never read.
            if (id == CertificatePropertyId) return buffer.Slice(offset, length).ToArray();

            offset += length;
        }
        return null;
    }

    /// <summary>
    /// Builds a serialized bundle from property records, the inverse of
    /// <see cref="ExtractCertificate"/>.
    /// </summary>
    public static byte[] Build(params (int Id, byte[] Data)[] properties)
    {
        var output = new List<byte>();
        foreach (var (id, data) in properties)
        {
            var header = new byte[12];
            BinaryPrimitives.WriteInt32LittleEndian(header, id);
            // Every record is written with flag 1, which ExtractCertificate ignores.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), data.Length);
            output.AddRange(header);
            output.AddRange(data);
        }
        return output.ToArray();
    }
}
