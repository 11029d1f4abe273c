/*
 * Opens and closes the phone-link port in ufw for the local subnet only, and reports the firewall
 * state. `GetStatusAsync` gathers whether ufw is installed, enabled and active, and whether
 * firewalld is active, then hands these facts to `PhoneFirewallCommands.LinuxStatus`.
 * `AddRuleAsync` detects the subnet, builds ufw arguments, runs them through the privileged runner
 * and returns a rule record. `RemoveRuleAsync` takes such a record back to delete the rule.
 * Failures come back as message strings in the result.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.PhoneLink;

/// <summary>Linux adapter of <see cref="IPhoneLinkFirewall"/>: ufw-based,
/// limited to the local subnet, with an elevated prompt. Parsing and argument shapes stay in
/// <see cref="PhoneFirewallCommands"/>; this class only wires detection,
/// prompts and recording.</summary>
public sealed class LinuxPhoneLinkFirewall : IPhoneLinkFirewall
{
    private readonly PlatformServices _services;

    public LinuxPhoneLinkFirewall(PlatformServices services) => _services = services;

    public async Task<PhoneFirewallStatus> GetStatusAsync(int port, IReadOnlyList<PhoneFirewallRule> recorded, CancellationToken ct)
    {
        // ufw counts as installed if it is on PATH or present in /usr/sbin. It counts as enabled
        // when ufw.conf has an ENABLED=yes line, matched case-insensitively after trimming.
        var ufwInstalled = CommandRunner.IsAvailable("ufw") || File.Exists("/usr/sbin/ufw");
        var ufwEnabled = ufwInstalled && ProcFs.ReadLines("/etc/ufw/ufw.conf").Any(l => l.Trim().Equals("ENABLED=yes", StringComparison.OrdinalIgnoreCase));
        // systemctl is only run for ufw when it is enabled. firewalld is checked regardless of
        // ufw.
        var ufwActive = ufwEnabled && await IsActiveAsync("ufw", ct).ConfigureAwait(false);
        var firewalldActive = await IsActiveAsync("firewalld", ct).ConfigureAwait(false);
        return PhoneFirewallCommands.LinuxStatus(ufwInstalled, ufwEnabled, ufwActive, firewalldActive, recorded, port);
    }

    /// <summary>
    /// The text inserts the port number into the first sentence.
    /// </summary>
    public string DescribeAdd(int port)
        => L.T($"ufw'ye şu kural eklenir: yerel alt ağınızdan (ör. 192.168.1.0/24) bu bilgisayarın {port}/tcp portuna izin.")
           + " " + L.T("İnternetten ve başka ağlardan gelen bağlantılar yine engellenir. Yönetici parolası sorulur; Değişiklikler'den geri alınabilir.");

    public async Task<(PhoneFirewallRule? Rule, string? Error)> AddRuleAsync(int port, CancellationToken ct)
    {
        // No command runs until a subnet is found. A null subnet ends the call with an error.
        var subnet = await LocalSubnet.DetectAsync(_services.Commands, ct).ConfigureAwait(false);
        if (subnet is null)
            return (null, L.T("Yerel alt ağ bulunamadı; kural eklenmedi."));

        IReadOnlyList<string> arguments;
        try
        {
            // `UfwAllow` can reject the subnet or port with an `ArgumentException`, whose message
            // is returned instead.
            arguments = PhoneFirewallCommands.UfwAllow(subnet, port);
        }
        catch (ArgumentException e)
        {
            return (null, e.Message + " " + L.T("Kural eklenmedi."));
        }

        // This goes through the privileged runner, not `Commands`, because changing ufw needs
        // elevation.
        var result = await _services.Privileged.RunAsync("ufw", arguments, ct).ConfigureAwait(false);
        if (!result.Success)
            return (null, L.T($"ufw kuralı eklenemedi: {result.ErrorSummary}"));
        // The record keeps kind "ufw", the port, the subnet and a UTC timestamp. `RemoveRuleAsync`
        // needs exactly these to delete the rule later.
        return (new PhoneFirewallRule("ufw", port, subnet, null, DateTimeOffset.UtcNow), null);
    }

    public async Task<string?> RemoveRuleAsync(PhoneFirewallRule rule, CancellationToken ct)
    {
        // Only ufw records that carry a subnet can be removed. A null return means success.
        if (rule.Kind != "ufw" || rule.Subnet is null)
            return L.T("Bu kayıt bir ufw kuralı değil.");
        IReadOnlyList<string> arguments;
        try
        {
            arguments = PhoneFirewallCommands.UfwDelete(rule.Subnet, rule.Port);
        }
        catch (ArgumentException e)
        {
            return e.Message;
        }

        var result = await _services.Privileged.RunAsync("ufw", arguments, ct).ConfigureAwait(false);
        return result.Success ? null : L.T($"ufw kuralı kaldırılamadı: {result.ErrorSummary}");
    }

    private async Task<bool> IsActiveAsync(string unit, CancellationToken ct)
    {
        if (!CommandRunner.IsAvailable("systemctl")) return false;
        // With --quiet, systemctl only reports through its exit code, and 0 means active. When
        // systemctl is absent, the unit is treated as inactive.
        var result = await _services.Commands.RunAsync("systemctl", new[] { "is-active", "--quiet", unit }, ct).ConfigureAwait(false);
        return result.ExitCode == 0;
    }
}
