/*
 * Builds DNS queries and parses responses in wire format without outside libraries. BuildQuery
 * checks the name through SplitName, then writes a 12-byte header with recursion desired and one
 * question. TryParse reads the header flags, walks the question and answer sections with
 * TryReadName, and collects IPv4 addresses from IN-class A records. TryReadId lets a caller match
 * a reply's id without a full parse. Malformed data makes parsing return false instead of
 * throwing, but when the truncation flag is set, answers read before the cut are kept.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Vallevan.Core.Network;

// ── DnsPacket.cs ──────────────────────────────────────────────────────────────
// Minimal DNS wire-format okuyucu/yazıcı. Yalnız bizim işimize yetecek kadar:
//   - Standart sorgu kurar (RD=1, tek soru)
//   - Cevaptaki A kayıtlarını çıkarır
//   - Bozuk / truncated cevabı güvenle ayrıştırır
// Üçüncü taraf DNS kütüphanesi kullanmıyoruz.

public sealed record DnsResponse(
    ushort  Id,
    bool    IsResponse,
    int     Opcode,
    bool    Truncated,
    bool    RecursionAvailable,
    DnsRcode Rcode,
    int     AnswerCount,
    int     AuthorityCount,
    string? QuestionName,
    ushort  QuestionType,
    IReadOnlyList<IPAddress> Addresses);   // A kayıtları

public static class DnsPacket
{
    public const ushort TypeA     = 1;
    public const ushort TypeCname = 5;
    public const ushort ClassIn   = 1;

    private const int HeaderLength    = 12;
    private const int MaxPointerJumps = 32;

    public static byte[] BuildQuery(ushort id, string name, ushort type = TypeA)
    {
        var labels = SplitName(name);
        var packet = new byte[HeaderLength + labels.Sum(l => l.Length + 1) + 1 + 4];
        var span = packet.AsSpan();

        BinaryPrimitives.WriteUInt16BigEndian(span, id);
        BinaryPrimitives.WriteUInt16BigEndian(span[2..], 0x0100);   // RD=1
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], 1);        // QDCOUNT=1

        int pos = HeaderLength;
        foreach (var label in labels)
        {
            packet[pos++] = (byte)label.Length;
            // One byte per character holds because SplitName has already rejected anything outside
            // printable ASCII.
            Encoding.ASCII.GetBytes(label.AsSpan(), span[pos..]);
            pos += label.Length;
        }
        packet[pos++] = 0;

        BinaryPrimitives.WriteUInt16BigEndian(span[pos..], type);
        BinaryPrimitives.WriteUInt16BigEndian(span[(pos + 2)..], ClassIn);
        return packet;
    }

    private static List<string> SplitName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A trailing dot is dropped so a fully qualified name yields no empty last label; the name
        // is then limited to 1–253 characters and each label to 1–63.
        var trimmed = name.EndsWith('.') ? name[..^1] : name;
        if (trimmed.Length > 253 || trimmed.Length == 0)
            throw new ArgumentException("Geçersiz alan adı uzunluğu: " + name, nameof(name));

        var labels = trimmed.Split('.');
        foreach (var label in labels)
        {
            if (label.Length > 63 || label.Length == 0)
                throw new ArgumentException("Geçersiz etiket: " + name, nameof(name));
            // This rejects space, control characters and anything above '~'.
            if (label.Any(c => c > '~' || c <= ' '))
                throw new ArgumentException("Alan adı ASCII olmalı: " + name, nameof(name));
        }
        return labels.ToList();
    }

    public static bool TryReadId(ReadOnlySpan<byte> data, out ushort id)
    {
        id = 0;
        if (data.Length < 2) return false;
        id = BinaryPrimitives.ReadUInt16BigEndian(data);
        return true;
    }

    public static bool TryParse(ReadOnlySpan<byte> data, out DnsResponse? response)
    {
        response = null;
        if (data.Length < HeaderLength) return false;

        ushort id      = BinaryPrimitives.ReadUInt16BigEndian(data);
        ushort flags   = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        ushort qdCount = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
        ushort anCount = BinaryPrimitives.ReadUInt16BigEndian(data[6..]);
        ushort nsCount = BinaryPrimitives.ReadUInt16BigEndian(data[8..]);

        bool isResponse         = (flags & 0x8000) != 0;
        // Opcode sits in bits 11–14 and rcode in the low four bits; flags 0x8180 read as a
        // response, opcode 0, recursion available, rcode 0.
        int  opcode             = (flags >> 11) & 0xF;
        bool truncated          = (flags & 0x0200) != 0;
        bool recursionAvailable = (flags & 0x0080) != 0;
        var  rcode              = (DnsRcode)(flags & 0xF);

        int pos = HeaderLength;
        string? questionName = null;
        ushort questionType = 0;

        for (int i = 0; i < qdCount; i++)
        {
            if (!TryReadName(data, ref pos, out var qName)) return false;
            if (pos + 4 > data.Length) return false;
            // Only the first question's name and type are kept; any further questions are read and
            // skipped.
            if (i == 0)
            {
                questionName = qName;
                questionType = BinaryPrimitives.ReadUInt16BigEndian(data[pos..]);
            }
            pos += 4;   // QTYPE + QCLASS
        }

        var addresses = new List<IPAddress>();
        for (int i = 0; i < anCount; i++)
        {
            // Truncated cevapta yarım kalan kayıt: o ana kadar okunanlar yeterli.
            if (!TryReadName(data, ref pos, out _) || pos + 10 > data.Length)
            {
                if (truncated) break;
                return false;
            }

            // The fixed part after the owner name is type, class, a four-byte TTL (skipped here)
            // and the data length at offset 8.
            ushort rrType   = BinaryPrimitives.ReadUInt16BigEndian(data[pos..]);
            ushort rrClass  = BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 2)..]);
            ushort rdLength = BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 8)..]);
            pos += 10;

            if (pos + rdLength > data.Length)
            {
                if (truncated) break;
                return false;
            }

            // Only IN-class A records with four data bytes become addresses; CNAME and other
            // records are stepped over by their length. AnswerCount still reports the header
            // count, not the records parsed.
            if (rrType == TypeA && rrClass == ClassIn && rdLength == 4)
                addresses.Add(new IPAddress(data.Slice(pos, 4)));

            pos += rdLength;
        }

        response = new DnsResponse(id, isResponse, opcode, truncated, recursionAvailable, rcode,
            anCount, nsCount, questionName, questionType, addresses);
        return true;
    }

    /// <summary>
    /// On success, pos ends just after the name as it appears in the stream: two bytes past the
    /// first compression pointer, or past the zero terminator when there was none. The jump limit
    /// stops pointer loops.
    /// </summary>
    private static bool TryReadName(ReadOnlySpan<byte> data, ref int pos, out string name)
    {
        name = "";
        var sb = new StringBuilder();
        int cursor = pos;
        bool jumped = false;
        int jumps = 0;

        while (true)
        {
            if (cursor >= data.Length) return false;
            byte len = data[cursor];

            if (len == 0)
            {
                cursor++;
                break;
            }

            if ((len & 0xC0) == 0xC0)
            {
                // Sıkıştırma işaretçisi
                if (cursor + 1 >= data.Length || ++jumps > MaxPointerJumps) return false;
                // The pointer is a 14-bit offset; bytes C0 0C point to offset 12, the first
                // question name right after the header.
                int target = ((len & 0x3F) << 8) | data[cursor + 1];
                if (!jumped) pos = cursor + 2;
                jumped = true;
                if (target >= data.Length) return false;
                cursor = target;
            }
            else
            {
                // Length bytes whose top two bits are 01 or 10 are not handled and fail the read.
                if ((len & 0xC0) != 0) return false;
                if (cursor + 1 + len > data.Length) return false;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(data.Slice(cursor + 1, len)));
                // A decoded name longer than 255 characters fails the read.
                if (sb.Length > 255) return false;
                cursor += 1 + len;
            }
        }

        if (!jumped) pos = cursor;
        name = sb.ToString();
        return true;
    }
}
