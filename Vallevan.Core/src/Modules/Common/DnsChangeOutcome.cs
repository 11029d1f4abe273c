using Vallevan.Core.Network;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Result of a DNS change attempt together with the post-attempt <see cref="State"/>.
/// </summary>
public sealed record DnsChangeOutcome(bool Success, string Message, DnsSystemState State)
{
    /// <summary>
    /// DNS state captured BEFORE the change was applied.
    /// </summary>
    public IReadOnlyList<DnsConnectionSetting>? Before { get; init; }
}
