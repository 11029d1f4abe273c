/*
 * Checks, adds and removes one inbound Windows Firewall rule for the phone-link port by running
 * netsh.exe, with the rule name always computed from the port by
 * PhoneFirewallCommands.WindowsRuleName. Reading the status uses the ordinary command runner,
 * while deleting and adding go through the privileged runner. AddRuleAsync stores that computed
 * name in the returned record, and RemoveRuleAsync deletes only when the recorded name still
 * equals the name computed from the recorded port.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.PhoneLink;

[SupportedOSPlatform("windows")]
public sealed class WindowsPhoneLinkFirewall(PlatformServices services) : IPhoneLinkFirewall
{
	private readonly PlatformServices _services = services;

	public async Task<PhoneFirewallStatus> GetStatusAsync(
		int port, IReadOnlyList<PhoneFirewallRule> recorded, CancellationToken ct)
	{
		var name = PhoneFirewallCommands.WindowsRuleName(port);
		CommandResult show = await _services.Commands
			.RunAsync("netsh.exe", PhoneFirewallCommands.NetshShow(name), ct,
				TimeSpan.FromSeconds(20)).ConfigureAwait(false);
		// A timed-out lookup yields Unknown rather than RuleNeeded, because nothing was learned
		// about whether the rule exists.
		if (show.TimedOut)
		{
			return new PhoneFirewallStatus(FirewallNeed.Unknown, L.T("Windows Güvenlik Duvarı kuralları okunamadı."));
		}
		// Any nonzero exit from the show command is treated as the rule being absent, so the user
		// is offered to add it.
		if (show.ExitCode != 0)
		{
			return new PhoneFirewallStatus(
				FirewallNeed.RuleNeeded,
				L.T($"Windows Güvenlik Duvarı telefonların bağlanmasını engelleyebilir. Vallevan, yalnızca yerel alt ağdan ve " +
					$"yalnızca bu programa {port}/tcp izni veren bir kural ekleyebilir (sorar; Değişiklikler'den geri alınır). " +
					$"Ağınız \"Genel\" olarak işaretliyse kural uygulanmaz: ev ağını Ayarlar › Ağ ve İnternet'te \"Özel\" yapın."));
		}
		return new PhoneFirewallStatus(
			FirewallNeed.NotNeeded,
			L.T($"Windows Güvenlik Duvarı: \"{name}\" kuralı yalnızca yerel ağdan, yalnızca Vallevan'a {port}/tcp izni veriyor " +
				$"(Özel ağ profili)."));
	}

	public string DescribeAdd(int port) =>
		L.T($"Windows Güvenlik Duvarı'na \"{PhoneFirewallCommands.WindowsRuleName(port)}\" kuralı eklenir: yalnızca " +
			$"yerel alt ağdan, yalnızca Vallevan programına, {port}/tcp portuna gelen bağlantıya izin; yalnızca Özel ve Etki " +
			$"alanı ağlarında. Değişiklikler'den geri alınabilir.");

	public async Task<(PhoneFirewallRule? Rule, string? Error)> AddRuleAsync(int port, CancellationToken ct)
	{
		// The rule is scoped to the running executable, so without a process path no rule can be
		// built.
		var programPath = Environment.ProcessPath;
		if (string.IsNullOrEmpty(programPath))
		{
			return (null, L.T("Programın yolu bulunamadı; kural eklenmedi."));
		}
		IReadOnlyList<string> addArguments;
		try
		{
			// NetshAdd can reject its inputs with ArgumentException; that message becomes the
			// returned error instead of propagating.
			addArguments = PhoneFirewallCommands.NetshAdd(port, programPath);
		}
		catch (ArgumentException exception)
		{
			return (null, exception.Message);
		}
		var name = PhoneFirewallCommands.WindowsRuleName(port);
		// Replace any leftover rule of ours first (ignore "rule not found").
		await _services.Privileged.RunAsync("netsh.exe", PhoneFirewallCommands.NetshDelete(name), ct,
			TimeSpan.FromSeconds(30)).ConfigureAwait(false);
		CommandResult add = await _services.Privileged.RunAsync("netsh.exe", addArguments, ct,
			TimeSpan.FromSeconds(30)).ConfigureAwait(false);
		if (!add.Success)
		{
			return (null, L.T($"Windows Güvenlik Duvarı kuralı eklenemedi: {add.ErrorSummary}"));
		}
		// Kind "windows" and the computed name are exactly what RemoveRuleAsync checks later
		// before deleting.
		var rule = new PhoneFirewallRule("windows", port, null, name, DateTimeOffset.UtcNow);
		return (rule, null);
	}

	public async Task<string?> RemoveRuleAsync(PhoneFirewallRule rule, CancellationToken ct)
	{
		// Records of another firewall kind, or without a name, are refused before any command
		// runs.
		if (rule.Kind != "windows" || string.IsNullOrEmpty(rule.RuleName))
		{
			return L.T("Bu kayıt bir Windows Güvenlik Duvarı kuralı değil.");
		}
		if (rule.RuleName != PhoneFirewallCommands.WindowsRuleName(rule.Port))
		{
			// Never delete a rule that does not carry our exact name (e.g. it was created by hand).
			return L.T("Kural adı Vallevan'ın kuralına ait değil.");
		}
		CommandResult result = await _services.Privileged.RunAsync("netsh.exe", PhoneFirewallCommands.NetshDelete(rule.RuleName), ct,
			TimeSpan.FromSeconds(30)).ConfigureAwait(false);
		// Null signals success; otherwise the command's error summary is returned in the message.
		return result.Success ? null : L.T($"Windows Güvenlik Duvarı kuralı kaldırılamadı: {result.ErrorSummary}");
	}
}
