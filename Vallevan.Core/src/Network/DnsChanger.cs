/*
 * Holds a snapshot of the system's DNS setup and the outcome of a change attempt. DnsSystemState
 * carries the current servers, local resolvers, per-connection settings, whether a change is
 * possible and why not, the mechanism and warnings, and derives a primary address and a display
 * string. DnsChangeResult pairs a success flag with error messages.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

// ── DnsChanger.cs ─────────────────────────────────────────────────────────────

public sealed record DnsSystemState
{
    public IReadOnlyList<DnsCurrentServer> Servers { get; init; } = Array.Empty<DnsCurrentServer>();
    public IReadOnlyList<IPAddress> LocalResolvers { get; init; } = Array.Empty<IPAddress>();
    public IReadOnlyList<DnsConnectionSetting> Connections { get; init; } = Array.Empty<DnsConnectionSetting>();
    public bool CanChange { get; init; }
    public string? CannotChangeReason { get; init; }
    public string Mechanism { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The first server in the list counts as primary, so list order matters; this is null when the
    /// list is empty.
    /// </summary>
    public IPAddress? Primary => Servers.Count > 0 ? Servers[0].Address : null;

    /// <summary>
    /// Addresses repeated across entries appear only once in the joined text.
    /// </summary>
    public string ServersText => Servers.Count == 0
        ? L.T("okunamadı")
        : string.Join(", ", Servers.Select(s => s.Address.ToString()).Distinct());
}
public sealed record DnsChangeResult(bool Success, IReadOnlyList<string> Errors)
{
    public static DnsChangeResult Ok() => new(true, Array.Empty<string>());
    public static DnsChangeResult Fail(params string[] errors) => new(false, errors);
}
