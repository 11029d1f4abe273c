using System.Globalization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>What an undo must put back: captured registry values, service state, system protection.</summary>
public static class UndoRules
{
    /// <summary>
    /// Reads each value as it is now, so <see cref="Operations"/> can restore it later. Data is
    /// text for every kind so it survives the journal's JSON: numbers in invariant form, binary as
    /// base64, multi-strings joined with '\0'.
    /// </summary>
    public static RegistryUndo Capture(IRegistry registry, IEnumerable<RegistryValueRef> refs)
        => new(refs.Select(r => Snapshot(r, registry.GetValue(r.Root, r.Key, r.Name))).ToList());

    public static RegistrySnapshot Snapshot(RegistryValueRef r, object? value) => value switch
    {
        null => new(r.Root, r.Key, r.Name, false),
        int i => new(r.Root, r.Key, r.Name, true, RegistryValueType.DWord, i.ToString(CultureInfo.InvariantCulture)),
        long l => new(r.Root, r.Key, r.Name, true, RegistryValueType.QWord, l.ToString(CultureInfo.InvariantCulture)),
        byte[] b => new(r.Root, r.Key, r.Name, true, RegistryValueType.Binary, Convert.ToBase64String(b)),
        string[] lines => new(r.Root, r.Key, r.Name, true, RegistryValueType.MultiString, string.Join('\0', lines)),
        _ => new(r.Root, r.Key, r.Name, true, RegistryValueType.String, Convert.ToString(value, CultureInfo.InvariantCulture)),
    };

    /// <summary>Values that existed are written back as they were; values that did not are deleted.</summary>
    public static (IReadOnlyList<RegistryAssignment> Restore, IReadOnlyList<RegistryDeletion> Delete) Operations(RegistryUndo undo)
    {
        var restore = new List<RegistryAssignment>();
        var delete = new List<RegistryDeletion>();
        foreach (var v in undo.Values)
        {
            if (!v.Existed) { delete.Add(new RegistryDeletion(v.Root, v.Key, v.Name)); continue; }
            string data = v.Data ?? "";
            object value = v.Kind switch
            {
                RegistryValueType.DWord => int.Parse(data, CultureInfo.InvariantCulture),
                RegistryValueType.QWord => long.Parse(data, CultureInfo.InvariantCulture),
                RegistryValueType.Binary => Convert.FromBase64String(data),
                RegistryValueType.MultiString => data.Length == 0 ? Array.Empty<string>() : data.Split('\0'),
                _ => data,
            };
            restore.Add(new RegistryAssignment(v.Root, v.Key, v.Name, value, v.Kind));
        }
        return (restore, delete);
    }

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
