namespace Vallevan.Windows.Rules;

using L = Vallevan.Core.Localization.L;

/// <summary>
/// Well-known remote-control ports. Displayed as "RDP (3389)" rather than "TCP 3389": the
/// viewer's question is which of "my" services is open, and a named protocol answers it where a
/// bare port number makes them go look the number up. Anything not listed stays numeric.
/// </summary>
public static class RemoteAccessPorts
{
    public static readonly IReadOnlyDictionary<int, string> KnownNames = new Dictionary<int, string>
    {
        [22] = "SSH",
        [3389] = L.N("RDP (Uzak Masaüstü)"),
        [5900] = "VNC",
        [5901] = "VNC",
    };

    /// <summary>"RDP (3389)" / "TCP 1234" — the shared display form for the viewer, home and the tray.</summary>
    public static string DisplayName(int port) =>
        KnownNames.TryGetValue(port, out var name) ? $"{L.T(name)} ({port})" : $"TCP {port}";
}

/// <summary>
/// Does a firewall rule's allowed-port spec cover the given port? Firewall "ports" values can be a
/// list ("80,443"), ranges ("8000-8100"), a mix, or a wildcard — and the remote-exposure rule must
/// see a rule ALLOWING 3389 even where the spec is not an exact "3389" string, while not flagging rules
/// that allow DIFFERENT ports (" 3389a ", "3389x" are not 3389).
/// </summary>
public static class FirewallPortSpec
{
    /// <summary>Does this allowed-ports spec include <paramref name="port"/>? Wildcards count as yes; null or blank as no.</summary>
    public static bool Covers(string? spec, int port)
    {
        // Null or blank means the rule names no ports, so it covers nothing rather than
        // everything.
        if (string.IsNullOrWhiteSpace(spec))
            return false;
        var trimmed = spec.Trim();
        // "Any" and "*" are the wildcard forms; they must short-circuit before the numeric parsing
        // below, which would reject them.
        if (trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase) || trimmed == "*")
            return true;
        foreach (var part in trimmed.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A dash marks a range; "3389-" or "-5" leave an empty bound that fails TryParse and
            // cover nothing.
            if (part.Contains('-'))
            {
                // The limit of 2 keeps "1-2-3" as "1" and "2-3", so the second bound fails to
                // parse and the part is ignored instead of read as 1-2.
                var bounds = part.Split('-', 2);
                // Bounds are inclusive; a reversed range such as "9000-8000" never matches,
                // because no port is both at least 9000 and at most 8000.
                if (bounds.Length == 2
                    && int.TryParse(bounds[0], out var lo)
                    && int.TryParse(bounds[1], out var hi)
                    && port >= lo && port <= hi)
                    return true;
            }
            else if (int.TryParse(part, out var exact) && exact == port)
            {
                return true;
            }
        }
        // Unparseable parts such as "3389a" fall through here, so a typo never counts as allowing
        // the port.
        return false;
    }

    /// <summary>
    /// The listening ports that no ALLOWING firewall rule covers. The remote-exposure rule must not
    /// flag a port that a rule actually allows, while still catching a rule that allows a DIFFERENT
    /// port (the spec-aware question) or no rule at all.
    /// </summary>
    public static IReadOnlyList<int> AtRisk(IReadOnlyList<int> listeningPorts, IReadOnlyList<string?> allowedSpecs) =>
        listeningPorts.Distinct()
            .Where(port => !allowedSpecs.Any(spec => Covers(spec, port)))
            .OrderBy(p => p)
            .ToList();
}
