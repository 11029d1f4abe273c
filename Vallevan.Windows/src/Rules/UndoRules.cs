using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>What an undo must put back: captured registry values, service state, system protection.</summary>
public static class UndoRules
{
    /// <summary>
    /// Reads each value as it is now (in the snapshot form the anti-tracking undo already uses),
    /// so <see cref="Operations"/> can restore it later.
    /// </summary>
    public static RegistryUndo Capture(IRegistry registry, IEnumerable<RegistryValueRef> refs)
        => new(refs.Select(r => AntiTrackingRules.Snapshot(r.Root, r.Key, r.Name, registry.GetValue(r.Root, r.Key, r.Name))).ToList());

    /// <summary>Values that existed are written back as they were; values that did not are deleted.</summary>
    public static (IReadOnlyList<RegistryAssignment> Restore, IReadOnlyList<RegistryDeletion> Delete) Operations(RegistryUndo undo)
        => AntiTrackingRules.RestoreOperations(new TrackingRestoreEntry("", default, undo.Values));

    /// <summary>
    /// sc.exe argument lists that return a service to its earlier state after the action
    /// ("stop", "start", "manual", "disable"); empty when nothing changed or the earlier state is unknown.
    /// </summary>
    public static IReadOnlyList<string[]> ServiceCommands(string name, string actionId, ServiceState state, ServiceStart start, bool delayedStart)
    {
        var commands = new List<string[]>();
        switch (actionId)
        {
            case "stop" when state == ServiceState.Running:
                commands.Add(["start", name]);
                break;
            case "start" when state == ServiceState.Stopped:
                commands.Add(["stop", name]);
                break;
            case "manual" or "disable":
                string? previous = start switch
                {
                    ServiceStart.Automatic => delayedStart ? "delayed-auto" : "auto",
                    ServiceStart.Manual => "demand",
                    ServiceStart.Disabled => "disabled",
                    ServiceStart.Boot => "boot",
                    ServiceStart.System => "system",
                    _ => null,
                };
                string now = actionId == "manual" ? "demand" : "disabled";
                if (previous is not null && previous != now) commands.Add(["config", name, "start=", previous]);
                break;
        }
        return commands;
    }

    /// <summary>
    /// Whether System Restore protects <paramref name="drive"/> (any drive when null): off by policy
    /// (DisableSR=1), off when the SPP key has no client list for it, unknown (null) when the key is absent.
    /// Client entries name drives as "(C%3A)".
    /// </summary>
    public static bool? SystemProtectionOn(string[]? clients, bool sppPresent, int? disableSr, string? drive)
    {
        if (disableSr == 1) return false;
        if (clients is null) return sppPresent ? false : null;
        var entries = clients.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        if (string.IsNullOrEmpty(drive)) return entries.Count > 0;
        string tag = "(" + drive.TrimEnd('\\', ':')[..1] + "%3A)";
        return entries.Any(c => c.Contains(tag, StringComparison.OrdinalIgnoreCase));
    }
}
