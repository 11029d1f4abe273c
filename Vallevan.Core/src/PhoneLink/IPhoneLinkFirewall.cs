using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.PhoneLink;

/// <summary>Optional Windows Firewall helper for the device TCP listener.</summary>
public interface IPhoneLinkFirewall
{
    /// <summary>
    /// Reports the rule state for the port; the recorded rules let the status tie a found rule back
    /// to one Vallevan added.
    /// </summary>
    Task<PhoneFirewallStatus> GetStatusAsync(int port, System.Collections.Generic.IReadOnlyList<PhoneFirewallRule> recorded, CancellationToken ct);

    /// <summary>Describes the elevated firewall command without performing it.</summary>
    string DescribeAdd(int port);

    /// <summary>Adds one inbound TCP allow rule; fails without UAC elevation.</summary>
    Task<(PhoneFirewallRule? Rule, string Error)> AddRuleAsync(int port, CancellationToken ct);

    /// <summary>Removes the recorded Vallevan rule.</summary>
    Task<string> RemoveRuleAsync(PhoneFirewallRule rule, CancellationToken ct);
}
