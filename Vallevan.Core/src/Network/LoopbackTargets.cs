using System.Net;

namespace Vallevan.Core.Network;

/// <summary>
/// The <c>VALLEVAN_YEREL_HEDEF</c> setting: addresses on this machine (e.g.
/// <c>127.0.0.1:5301,127.0.0.1:5302</c>) that stand in for the DNS test's resolvers and the network
/// audit's gateway, so runs and tests send nothing beyond loopback. Non-loopback entries are ignored;
/// a port left out means 53.
/// </summary>
public static class LoopbackTargets
{
    public const string EnvironmentVariable = "VALLEVAN_YEREL_HEDEF";

    /// <summary>The given loopback endpoints; null when the setting is unset (the code's own targets stand).</summary>
    public static IReadOnlyList<IPEndPoint>? Read()
    {
        string? raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var list = new List<IPEndPoint>();
        foreach (var part in raw.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (IPEndPoint.TryParse(part, out var ep) && IPAddress.IsLoopback(ep.Address))
                list.Add(ep.Port == 0 ? new IPEndPoint(ep.Address, 53) : ep);
        }
        return list;
    }

    /// <summary>An http(s) address on this machine given in <paramref name="variable"/>, pointing a service at a
    /// stand-in (<c>stubs/</c>); anything else, unset included, leaves <paramref name="fallback"/>, the code's own.</summary>
    public static string Address(string variable, string fallback) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(variable), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" && uri.IsLoopback ? uri.OriginalString : fallback;
}
