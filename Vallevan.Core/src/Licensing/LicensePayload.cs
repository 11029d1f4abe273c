/*
 * Defines the license payload read from JSON and an exception that carries a numeric code for
 * license failures.
 */
using System;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Licensing;

/// <summary>
/// The signed license payload, with short JSON field names.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// The attribute strings are the JSON keys. Changing one stops System.Text.Json filling that
    /// property from payloads that use the old key.
    /// </summary>
    [JsonPropertyName("u")] public string Product { get; set; } = "";
    [JsonPropertyName("d")] public string Device { get; set; } = "";
    [JsonPropertyName("s")] public string Status { get; set; } = "";
    [JsonPropertyName("te")] public long TrialEnd { get; set; }
    [JsonPropertyName("ae")] public long SubscriptionEnd { get; set; }
    [JsonPropertyName("iat")] public long IssuedAt { get; set; }
    [JsonPropertyName("exp")] public long Expires { get; set; }
}

public sealed class LicenseException : Exception
{
    /// <summary>
    /// Code lets callers branch on a number instead of parsing the message.
    /// </summary>
    public LicenseException(string message, int code) : base(message) => Code = code;

    public int Code { get; }
}
