using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// A firewall rule Vallevan added for the phone link (<see cref="PhoneFirewallCommands.UfwKind"/> or
/// <see cref="PhoneFirewallCommands.WindowsKind"/>), kept so it can be recognised and removed later.
/// </summary>
public sealed record PhoneFirewallRule(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("subnet")] string? Subnet,
    [property: JsonPropertyName("ruleName")] string? RuleName,
    [property: JsonPropertyName("at")] DateTimeOffset At);
