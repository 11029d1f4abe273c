using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vallevan.Core.Localization;

namespace Vallevan.Linux.Native;

/// <summary>
/// A listening TCP socket, or a bound UDP socket.
/// </summary>
/// <param name="Port">Port number, 0–65535.</param>
/// <param name="Protocol">"tcp" or "udp"; IPv6 sockets are reported under the same names.</param>
/// <param name="LoopbackOnly">True when the listener is bound to 127.0.0.0/8 or ::1, so it is not
/// reachable from the network.</param>
public readonly record struct ListeningSocket(int Port, string Protocol, bool LoopbackOnly);

/// <summary>
/// A richer view of a connection than <see cref="ListeningSocket"/>: the peer end, the
/// connection state, the owning user and the socket's <see cref="Inode"/>.
/// </summary>
/// <param name="State">Kernel state code in hex, upper-cased, e.g. 0A for LISTEN.</param>
/// <param name="Uid">Owning user id, -1 when the file does not record one.</param>
public readonly record struct SocketEntry(
    string Protocol,
    System.Net.IPAddress Address,
    int Port,
    System.Net.IPAddress RemoteAddress,
    int RemotePort,
    string State,
    int Uid,
    long Inode);

/// <summary>
/// Enumerates TCP/UDP listeners by reading <c>/proc/net/{tcp,tcp6,udp,udp6}</c> directly, rather than
/// shelling out to <c>ss</c> or <c>netstat</c>. The kernel exposes these files in a stable text format,
/// so we avoid a process spawn per update and avoid depending on distro-specific tooling.
/// </summary>
public static class ListeningSockets
{
    /// <summary>
    /// Well-known remote-access ports, used to promote a mundane listener into an actionable finding.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> KnownRemoteAccessPorts =
        new Dictionary<int, string>
        {
            [22] = "SSH",
            [3389] = L.N("RDP (Uzak Masaüstü)"),
            [3390] = L.N("RDP (Uzak Masaüstü)"),
            [5900] = "VNC",
            [5901] = "VNC",
        };

    /// <summary>
    /// Reads all four protocol files and returns the union of their listeners.
    /// Missing/unreadable files (e.g. no IPv6 stack) contribute nothing.
    /// </summary>
    public static IReadOnlyList<ListeningSocket> DetectExposed()
    {
        var all = new List<ListeningSocket>();
        // Each file goes through the same parser, so IPv6 rows end up with the same "tcp" or "udp"
        // name as IPv4 rows.
        all.AddRange(ParseTcp(ProcFs.ReadText("/proc/net/tcp") ?? ""));
        all.AddRange(ParseTcp(ProcFs.ReadText("/proc/net/tcp6") ?? ""));
        // UDP has no listen state, so every bound UDP socket counts. A bound socket is already
        // reachable.
        all.AddRange(ParseUdp(ProcFs.ReadText("/proc/net/udp") ?? ""));
        all.AddRange(ParseUdp(ProcFs.ReadText("/proc/net/udp6") ?? ""));

        // One row per port and protocol is enough for findings, and stops noisy service farms from
        // burying the interesting ones; the port number is what the user cares about, not which process holds it.
        return all.Where(s => !s.LoopbackOnly)
                  .GroupBy(s => (s.Port, s.Protocol))
                  .Select(g => g.First())
                  .OrderBy(s => s.Port)
                  .ToList();
    }

    /// <summary>
    /// Parses /proc/net/tcp content. Public so the parsing can be tested without touching /proc.
    /// </summary>
    public static IEnumerable<ListeningSocket> ParseTcp(string content) => Parse(content, "tcp", requireListenState: true);

    public static IEnumerable<ListeningSocket> ParseUdp(string content) => Parse(content, "udp", requireListenState: false);

    /// <summary>
    /// This is a lazy iterator. It reads nothing until the caller enumerates it, and it stops at
    /// any malformed row by skipping that row.
    /// </summary>
    private static IEnumerable<ListeningSocket> Parse(string content, string protocol, bool requireListenState)
    {
        // First line is the header.
        foreach (var line in content.Split('\n').Skip(1))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;

            // Columns are padded with a varying number of spaces, so empty entries have to be
            // dropped before indexing.
            var cols = trimmed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length < 4) continue;

            // cols: sl, local_address, rem_address, st, ...
            if (requireListenState && !string.Equals(cols[3], "0A", System.StringComparison.OrdinalIgnoreCase))
                continue; // 0A == TCP_LISTEN

            // The port is split at the last colon, which also works for 32-digit IPv6 addresses
            // because they contain no colons.
            var local = cols[1];
            int colon = local.LastIndexOf(':');
            if (colon <= 0) continue;

            var addrHex = local[..colon];
            var portHex = local[(colon + 1)..];

            // The port is hex. For example, 0016 becomes 22 and 0D3D becomes 3389.
            if (!int.TryParse(portHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int port))
                continue;
            // Port 0 means the socket has no port assigned yet, so there is nothing to report.
            if (port == 0) continue;

            yield return new ListeningSocket(port, protocol, IsLoopback(addrHex));
        }
    }

    /// <summary>
    /// Classifies an address as loopback-only.
    /// <para>Note the endianness: /proc/net/tcp stores IPv4 with the most-significant byte last
    /// (little-endian on x86), so the address <c>0100007F</c> is 127.0.0.1 — the 0x7F appears in
    /// the *final* two hex digits.
    /// </para>
    /// </summary>
    public static bool IsLoopback(string hexAddress)
    {
        if (hexAddress.Length == 8) // IPv4, printed as a 32-bit word
        {
            // For 0100007F the last two digits are 7F. That byte is the first octet of 127.0.0.1.
            byte hi = System.Convert.ToByte(hexAddress[6..8], 16);
            return hi == 0x7F; // 127.0.0.0/8
        }

        if (hexAddress.Length == 32) // IPv6, stored as four 32-bit words, each printed byte-swapped
        {
            var bytes = new byte[16];
            for (int word = 0; word < 4; word++)
            {
                var w = hexAddress.Substring(word * 8, 8);
                for (int b = 0; b < 4; b++)
                {
                    // byte b of each word comes from printed byte (3 - b) of that word
                    int srcByte = 3 - b;
                    string hexByte = w.Substring(srcByte * 2, 2);
                    bytes[word * 4 + b] = System.Convert.ToByte(hexByte, 16);
                }
            }

            // Only ::1 counts as loopback here. It is fifteen zero bytes followed by 01.
            for (int i = 0; i < 15; i++)
                if (bytes[i] != 0) return false;

            return bytes[15] == 0x01; // ::1
        }

        // Any other length is treated as reachable, so an odd row is reported rather than hidden.
        return false;
    }

    /// <summary>
    /// Unlike Parse, this keeps every state and keeps port 0. Callers filter on State themselves.
    /// </summary>
    public static IEnumerable<SocketEntry> ParseEntries(string content, string protocol)
    {
        foreach (var line in content.Split('\n').Skip(1))
        {
            var cols = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length < 4) continue;

            var local = SplitEndpoint(cols[1]);
            var remote = SplitEndpoint(cols[2]);
            if (local is null || remote is null) continue;

            // The uid is the eighth column. It is -1 when the row is too short or the field is not
            // a number.
            int uid = cols.Length > 7 && int.TryParse(cols[7], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int u) ? u : -1;

            // The inode is the tenth column. It falls back to 0 when it is missing or not a
            // number.
            long inode = cols.Length > 9 && long.TryParse(cols[9], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long ino) ? ino : 0;

            yield return new SocketEntry(protocol,
                local.Value.Address, local.Value.Port,
                remote.Value.Address, remote.Value.Port,
                cols[3].ToUpperInvariant(), uid, inode);
        }
    }

    private static (System.Net.IPAddress Address, int Port)? SplitEndpoint(string field)
    {
        // The /proc/net/tcp columns look like 0100007F:0035 — address:port.
        int colon = field.LastIndexOf(':');
        // A colon at index 0 would leave an empty address, so that case is rejected here along
        // with a missing colon.
        if (colon <= 0) return null;
        if (!int.TryParse(field[(colon + 1)..], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out int port)) return null;

        // This returns null unless the address is 8 or 32 hex digits. A null makes the whole row
        // get skipped.
        var address = DecodeAddress(field[..colon]);
        return address is null ? null : (address, port);
    }

    /// <summary>
    /// /proc/net/tcp and tcp6 store each address as little-endian 32-bit words, so a blind
    /// <c>Convert.FromHexString</c> yields the wrong bytes. Returns null for anything that is not
    /// 8 or 32 hex digits.
    /// </summary>
    public static System.Net.IPAddress? DecodeAddress(string hex)
    {
        // Checking the digits first means Convert.ToByte below never sees a non-hex pair.
        if (hex.Length is not (8 or 32) || !hex.All(System.Uri.IsHexDigit))
            return null;

        var bytes = new byte[hex.Length / 2];
        for (int word = 0; word < bytes.Length / 4; word++)
            for (int b = 0; b < 4; b++)
                bytes[word * 4 + (3 - b)] = System.Convert.ToByte(hex.Substring(word * 8 + b * 2, 2), 16);

        return new System.Net.IPAddress(bytes);
    }

    /// <summary>
    /// Known remote-access ports take a translated label, such as "SSH (22)". Every other port
    /// shows as "TCP 8080" or "UDP 53".
    /// </summary>
    public static string DisplayName(ListeningSocket s) =>
        KnownRemoteAccessPorts.TryGetValue(s.Port, out var label)
            ? $"{L.T(label)} ({s.Port})"
            : $"{s.Protocol.ToUpperInvariant()} {s.Port}";
}
