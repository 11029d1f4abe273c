/*
 * Records a paired phone as a JSON-serializable record holding its identifier, display name, token
 * hash, pairing time and the snapshots accepted from it, each snapshot stamped with the time it
 * was received.
 */
using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// Eşleşmiş telefon.
public sealed record PairedPhone
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("tokenHash")]
    public required string TokenHash { get; init; }

    [JsonPropertyName("pairedAt")]
    public required DateTimeOffset PairedAt { get; init; }

    [JsonPropertyName("snapshots")]
    public List<ReceivedSnapshot> Snapshots { get; init; } = [];

    /// <summary>
    /// Not serialized. It is the last list entry, or null when the list is empty, so it follows
    /// list order rather than comparing ReceivedAt values.
    /// </summary>
    [JsonIgnore]
    public ReceivedSnapshot? Latest => Snapshots.Count > 0 ? Snapshots[^1] : null;
}

/// Kabul edilmiş tek gönderi.
public sealed record ReceivedSnapshot(
    [property: JsonPropertyName("receivedAt")] DateTimeOffset ReceivedAt,
    [property: JsonPropertyName("snapshot")] PhoneSnapshot Snapshot);
