/*
 * DNS filter levels, and an interface that reads system DNS state and applies per-connection
 * settings.
 */
namespace Vallevan.Core.Network;

public enum DnsFilter
{
    None,
    Malware,
    Ads,
    Family,
}

public interface IDnsConfigurator
{
    Task<DnsSystemState> ReadAsync(CancellationToken ct);

    Task<DnsChangeResult> ApplyAsync(IReadOnlyList<DnsConnectionSetting> settings, CancellationToken ct);
}
