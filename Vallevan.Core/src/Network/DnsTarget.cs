using System.Net;
using System.Net.Sockets;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

/// <summary>One resolver the DNS test asks, with how it relates to this machine's setting.</summary>
public sealed record DnsTarget
{
    public required string Name { get; init; }
    public required string AddressText { get; init; }
    public required IPEndPoint EndPoint { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsPrimary { get; init; }

    /// <summary>A resolver on this machine (stub or cache); shown but not ranked.</summary>
    public bool IsLocalCache { get; init; }

    /// <summary>Whether the user may switch to it (catalogue entries).</summary>
    public bool CanUse { get; init; }

    public DnsFilter Filter { get; init; }
    public string Note { get; init; } = "";

    /// <summary>The catalogue provider it belongs to; null for other servers.</summary>
    public string? ProviderId { get; init; }

    /// <summary>
    /// The current resolvers first, then the catalogue, then local caches, each address once. With
    /// <see cref="LoopbackTargets"/> set, the given addresses replace them all: the first stands for the
    /// current resolver, the rest for the catalogue.
    /// </summary>
    public static IReadOnlyList<DnsTarget> Build(DnsSystemState state)
    {
        if (LoopbackTargets.Read() is { } local)
        {
            return [.. local.Select((ep, i) => new DnsTarget
            {
                Name = i == 0 ? L.T("Şu anki DNS") : L.T($"Yerel sunucu {i}"),
                AddressText = Text(ep),
                EndPoint = ep,
                IsCurrent = i == 0,
                IsPrimary = i == 0,
                CanUse = i > 0,
                Note = L.T("Bu bilgisayarda (VALLEVAN_YEREL_HEDEF)"),
            })];
        }

        var current = state.Servers.Select(s => s.Address.ToString()).ToHashSet();
        string? primary = state.Servers.Select(s => s.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        var targets = new List<DnsTarget>();
        foreach (var server in state.Servers)
        {
            string text = server.Address.ToString();
            if (targets.Any(t => t.AddressText == text) || DnsProviders.All.Any(p => p.Servers.Contains(text))) continue;
            targets.Add(new DnsTarget
            {
                Name = L.T("Şu anki DNS"),
                AddressText = text,
                EndPoint = new IPEndPoint(server.Address, 53),
                IsCurrent = true,
                IsPrimary = text == primary,
                Note = server.Interface,
            });
        }
        foreach (var provider in DnsProviders.All)
        {
            foreach (string text in provider.Servers)
            {
                targets.Add(new DnsTarget
                {
                    Name = provider.Name,
                    AddressText = text,
                    EndPoint = new IPEndPoint(IPAddress.Parse(text), 53),
                    IsCurrent = current.Contains(text),
                    IsPrimary = text == primary,
                    CanUse = true,
                    Filter = provider.Filter,
                    Note = L.T(provider.Note),
                    ProviderId = provider.Id,
                });
            }
        }
        foreach (var address in state.LocalResolvers.Distinct())
        {
            targets.Add(new DnsTarget
            {
                Name = L.T("Yerel önbellek"),
                AddressText = address.ToString(),
                EndPoint = new IPEndPoint(address, 53),
                IsLocalCache = true,
                Note = L.T("Bu bilgisayardaki çözümleyici"),
            });
        }
        return targets;
    }

    private static string Text(IPEndPoint ep) => ep.Port == 53 ? ep.Address.ToString() : ep.ToString();
}
