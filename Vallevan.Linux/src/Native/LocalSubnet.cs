using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Native;

/// <summary>
/// Works out which local subnet is worth probing for unauthorised hosts — the one carrying the
/// default route.
/// </summary>
public static partial class LocalSubnet
{
    /// <summary>
    /// Returns a network in CIDR form (for example <c>192.168.1.0/24</c>), or null when there is no
    /// IPv4 default route — e.g. an IPv6-only or link-local-only machine, where scanning makes no sense.
    /// </summary>
    public static async Task<string?> DetectAsync(CommandRunner commands, CancellationToken ct)
    {
        // Without the ip tool the subnet can't be found, and the result is the same as having no
        // default route.
        if (!CommandRunner.IsAvailable("ip")) return null;

        var route = await commands.RunAsync("ip", ["-4", "route", "show", "default"], ct).ConfigureAwait(false);
        // If the route output is empty or has no dev token, the result is null and no address
        // lookup is run.
        var iface = ParseDefaultInterface(route.StdOut);
        if (iface is null) return null;

        var addr = await commands.RunAsync("ip", ["-4", "-o", "addr", "show", "dev", iface], ct).ConfigureAwait(false);
        // With -o each address is on a single line. The first inet match wins, so a second IPv4
        // address on the interface is ignored.
        return ParseCidr(addr.StdOut);
    }

    /// <summary>
    /// Token-wise, not substring search. Modern kernels print <c>dev</c> early on the line, but
    /// <c>src</c>, <c>proto</c> and <c>metric</c> follow it — so this looks the token up rather
    /// than trusting position, and matches exactly so <c>redev</c> can never satisfy it.
    /// <para>Public so its behaviour can be checked off-box against the manual examples.</para>
    /// </summary>
    public static string? ParseDefaultInterface(string routeShowDefaultOutput)
    {
        var m = DevRegex().Match(routeShowDefaultOutput);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Pulls <c>inet 192.168.1.42/24</c> out of <c>ip -o addr show dev eth0</c>.
    /// Public for the same reason as <see cref="ParseDefaultInterface"/>.
    /// </summary>
    public static string? ParseCidr(string addrShowOutput)
    {
        var m = InetRegex().Match(addrShowOutput);
        // The regex only captures digits, so this parse never sees letters.
        return m.Success ? NetworkCidr(m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : null;
    }

    /// <summary>Normalises a host address to its network address, e.g. 192.168.1.42/24 → 192.168.1.0/24.</summary>
    public static string NetworkCidr(string ip, int prefixLength)
    {
        var parts = ip.Split('.').Select(byte.Parse).ToArray();
        // If the first octet is 128 or more, the value is negative as an int. The uint cast below
        // brings back the same 32 bits.
        int value = parts[0] << 24 | parts[1] << 16 | parts[2] << 8 | parts[3];
        // The edges are handled on their own because C# masks shift counts to 5 bits. A prefix of
        // 0 would shift by 32, which is the same as shifting by 0, and that would wrongly produce
        // a full mask. Example: /24 gives 0xFFFFFF00.
        uint mask = prefixLength <= 0 ? 0u : prefixLength >= 32 ? 0xFFFFFFFFu : 0xFFFFFFFFu << (32 - prefixLength);
        uint network = (uint)value & mask;

        return $"{(network >> 24) & 0xFF}.{(network >> 16) & 0xFF}.{(network >> 8) & 0xFF}.{network & 0xFF}/{prefixLength}";
    }

    /// <summary>
    /// \b stops a longer word that ends in "dev" from matching. The first dev token on the output
    /// is the one taken.
    /// </summary>
    [GeneratedRegex(@"\bdev\s+(\S+)")]
    private static partial Regex DevRegex();

    [GeneratedRegex(@"inet\s+(\d+\.\d+\.\d+\.\d+)/(\d+)")]
    private static partial Regex InetRegex();
}
