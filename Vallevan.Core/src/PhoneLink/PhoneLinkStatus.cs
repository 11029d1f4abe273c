/*
 * Holds an immutable snapshot of the link's state, bound endpoints and certificate fingerprint,
 * with display helpers built from it.
 */
using System.Net;

namespace Vallevan.Core.PhoneLink;

/// <summary>Arayüze giden anlık görüntü. Vallevan.Core UI'den habersizdir.</summary>
public sealed record PhoneLinkStatus(
    PhoneLinkState State,
    IReadOnlyList<IPEndPoint> Endpoints,
    int Port,
    string? Fingerprint,
    string? Message)
{
    /// <summary>
    /// Shared instance with no endpoints, port 0 and no fingerprint.
    /// </summary>
    public static readonly PhoneLinkStatus Off = new(PhoneLinkState.Off, [], 0, null, null);

    public string? PrimaryAddress => Endpoints.Count > 0 ? $"{Endpoints[0].Address}:{Endpoints[0].Port}" : null;

    public IReadOnlyList<string> AllAddresses =>
        [.. Endpoints.Select(e => $"{e.Address}:{e.Port}")];

    /// <summary>Telefonda karşılaştırılacak kısa parmak izi.</summary>
    public string? ShortFingerprint => Fingerprint is null ? null : PhoneLinkCertificate.ShortFingerprint(Fingerprint);
}
