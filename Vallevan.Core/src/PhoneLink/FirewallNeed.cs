namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Whether anything about the Windows Firewall needed to change for the link to work.
/// </summary>
public enum FirewallNeed
{
    /// <summary>No rule is needed.</summary>
    NotNeeded,

    /// <summary>Required, and not yet present.</summary>
    RuleNeeded,

    /// <summary>The rule was just added.</summary>
    RuleAdded,

    /// <summary>Required and absent, and has to be added by hand.</summary>
    ManualOnly,

    /// <summary>Nothing could be confirmed either way.</summary>
    Unknown,
}
