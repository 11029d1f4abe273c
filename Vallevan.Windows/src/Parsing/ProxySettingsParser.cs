using System.Buffers.Binary;
using System.Text;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// WinInet proxy ayarlarının tutulduğu DefaultConnectionSettings ikilik kaydını okur, değiştirir ve kurar.
///
/// Kayıtta (HKCU ...\Internet Settings\Connections\DefaultConnectionSettings) ayarlar şu düzendedir:
///   0x00  sürüm (4)
///   0x04  sıra numarası (4) — her yazışta bir artar
///   0x08  bayraklar (4): 1 = dolaysız bağlantı, 2 = proxy, 4 = oto-yapılandırma adresi, 8 = oto algıla
///   0x0C  proxy adresi uzunluğu (4) ve "sunucu:port" ya da "http=...;https=...;..."
///   ...   atlanan adresler uzunluğu (4) ve dizi
///   ...   oto-yapılandırma adresi uzunluğu (4) ve dizi
/// Eksik ya da kırpılmış alanlar null okunur.
/// </summary>
public static class ProxySettingsParser
{
    /// <summary>DefaultConnectionSettings değerindeki ikilik kayıttan ayarları çıkarır. Hatalı veride null döner.</summary>
    public static ConnectionSettings? Parse(byte[]? blob)
    {
        // Anything shorter than 12 bytes cannot hold the version, counter and flags words, so it
        // is treated as malformed rather than partly read.
        if (blob == null || blob.Length < 12) return null;
        var span = blob.AsSpan();
        int flags = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        // The three length-prefixed strings follow the flags in fixed order; each read advances
        // offset, so a missing proxy field also leaves the later two as null.
        int offset = 12;
        string? proxy = ReadString(span, ref offset);
        string? bypass = ReadString(span, ref offset);
        string? autoConfig = ReadString(span, ref offset);
        return new ConnectionSettings(flags, proxy, bypass, autoConfig);
    }

    /// <summary>
    /// Proxy bayrakları silinip "dolaysız" kipe indirilmiş bir kopya döndürür. Sayaç
    /// artırılır; adres alanları korunur.
    /// </summary>
    public static byte[]? WithoutProxy(byte[]? blob)
    {
        if (blob == null || blob.Length < 12) return null;
        // Works on a clone so the caller's original bytes stay intact, for example to restore them
        // later.
        var copy = (byte[])blob.Clone();
        var span = copy.AsSpan();
        int counter = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        int flags = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        // The counter is bumped on every write; 5 becomes 6 here. Overflow at int.MaxValue wraps
        // unchecked to a negative value.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], counter + 1);
        // 2 (proxy) ve 4 (oto-yapılandırma adresi) bitlerini temizle, 1'i (dolaysız) yak.
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], (flags & ~(2 | 4)) | 1);
        return copy;
    }

    /// <summary>
    /// Verilen alanlardan bir DefaultConnectionSettings değeri kurar.
    /// </summary>
    public static byte[] Build(int flags, string proxy, string bypass, string autoConfigUrl, int version = 70, int counter = 1)
    {
        var parts = new List<byte>();
        // Every integer is written as 4 little-endian bytes, matching the layout Parse reads.
        void Int(int v) { byte[] b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); parts.AddRange(b); }
        // A null string is written as length 0 with no data, which Parse reads back as null.
        void Str(string? s) { byte[] b = Encoding.ASCII.GetBytes(s ?? ""); Int(b.Length); parts.AddRange(b); }
        Int(version);
        Int(counter);
        Int(flags);
        Str(proxy);
        Str(bypass);
        Str(autoConfigUrl);
        return parts.ToArray();
    }

    /// <summary>[uzunluk][veri] biçimindeki bir alan; sondaki NUL karakterleri ve boşluklar atılır.</summary>
    private static string? ReadString(ReadOnlySpan<byte> span, ref int offset)
    {
        if (offset + 4 > span.Length) return null;
        int len = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
        offset += 4;
        // Zero or negative lengths give null and consume only the 4-byte length word.
        if (len <= 0) return null;
        if (len > span.Length - offset)
        {
            // Uzunluk sınırın dışında — kayıt kırpılmış; kalanı atla.
            offset = span.Length;
            return null;
        }
        // Trailing NULs are dropped, so a length of 5 holding "a:80" plus a NUL yields "a:80".
        string s = Encoding.ASCII.GetString(span.Slice(offset, len)).TrimEnd('\0').Trim();
        offset += len;
        return s.Length == 0 ? null : s;
    }
}
