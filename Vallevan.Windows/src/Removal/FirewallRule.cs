namespace Vallevan.Windows.Removal;

using System.Collections.Generic;
using System.Linq;

/// <summary>One firewall rule as the policy store holds it: the rule's store id (the value name), its name, and
/// the raw fields the classification step needs. Raw strings only — the record carries what the store holds,
/// nothing derived, so the parser stays trivially testable.</summary>
public sealed record FirewallRule(
    string Id,
    string Name,
    string? Application,
    string? Service,
    string? Direction,
    string? Action);

/// <summary>Decodes values of the firewall policy store: each value carries fields such as name, application
/// path, service, direction and action. This parser keeps that wire-format decoding framework-free and
/// unit-testable.</summary>
public static class FirewallRuleParser
{
    /// <summary>The policy key holding one value per rule.</summary>
    public const string RulesKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

    /// <summary>Parses one policy value (<paramref name="id"/> is the value name — the store id). Returns null for
    /// a value that is not recognisable as a rule: the on-disk shape is
    /// <c>v2.xx|Action=…|Active=…|Dir=…|Name=…|App=…|Svc=…|</c> — the leading version field marks it as a rule
    /// at all, every other field is optional. No throw on any input; the store id is taken verbatim; duplicate
    /// fields take the first occurrence.</summary>
    public static FirewallRule? Parse(string? id, string? data)
    {
        // Blank ids or data never throw; they simply fail to parse as a rule.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(data))
            return null;

        // A trailing separator yields an empty last part, which the field loop skips because it
        // has no '='.
        var parts = data.Split('|');

        // The version token is the one structural requirement: without it the value is not a rule.
        if (parts.Length < 2 || !parts[0].StartsWith('v'))
            return null;

        // Fields: TokenName=TokenValue after the version token. First occurrence wins; keys are case-insensitive.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Index 0 is the version token and is never read as a field.
        foreach (var part in parts.Skip(1))
        {
            var eq = part.IndexOf('=');
            // Parts with no '=' or with '=' first (an empty key) are skipped; only the first '='
            // splits, so values may contain more.
            if (eq <= 0)
                continue;

            var key = part[..eq].Trim();
            // Empty values are dropped, so a later occurrence of the same key with text can still
            // be kept; for "Name=|Name=x" the name is "x".
            var value = part[(eq + 1)..].Trim();
            if (value.Length > 0)
                fields.TryAdd(key, value);
        }

        // Fields other than these five, such as Active, are parsed but not kept in the record.
        return new FirewallRule(id, Get("Name"), Get("App"), Get("Svc"), Get("Dir"), Get("Action"));

        string? Get(string key) => fields.TryGetValue(key, out var value) ? value : null;
    }
}
