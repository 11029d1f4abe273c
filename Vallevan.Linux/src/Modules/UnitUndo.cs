namespace Vallevan.Linux.Modules;

/// <summary>
/// What systemctl commands need to run to restore a single systemd unit's state,
/// derived from what it was BEFORE an action (disable/stop/enable/start). Pure and testable.
/// e.g. a unit that was enabled+running and gets disabled restores as
/// <c>["enable","--now", unit]</c>.
/// </summary>
/// <param name="Unit">The systemd unit name (e.g. <c>snapd.service</c>, <c>firewalld.service</c>).</param>
/// <param name="Action">What was done: <c>disable</c>, <c>stop</c>, <c>enable</c> or <c>start</c>.</param>
/// <param name="WasEnabled">Whether the unit was enabled before the action.</param>
/// <param name="WasActive">Whether the unit was active (running) before the action.</param>
public sealed record UnitUndo(string Unit, string Action, bool WasEnabled, bool WasActive)
{
	// One undo command per unit (restores enabled and active state together via a combined
	// systemctl verb where both apply). Unknown actions yield no commands.
	public IReadOnlyList<string[]> Commands() => Action switch
	{
		"stop"    => WasActive ? new[] { new[] { "start", Unit } } : Array.Empty<string[]>(),
		"start"   => WasActive ? Array.Empty<string[]>() : new[] { new[] { "stop", Unit } },
		"disable" => WasEnabled
			? (WasActive ? new[] { new[] { "enable", "--now", Unit } } : new[] { new[] { "enable", Unit } })
			: (WasActive ? new[] { new[] { "start", Unit } } : Array.Empty<string[]>()),
		"enable"  => WasEnabled
			? (WasActive ? Array.Empty<string[]>() : new[] { new[] { "stop", Unit } })
			: (WasActive ? new[] { new[] { "disable", Unit } } : new[] { new[] { "disable", "--now", Unit } }),
		_ => Array.Empty<string[]>(),
	};
}
