/*
 * Runs the systemctl command through a shared CommandRunner and turns its plain text output into
 * records, for either the system instance or the user instance. Each query builds an argument
 * list, puts --user first when asked, and maps an unsuccessful run to an empty list, false or
 * null. The parsing methods are static and only take output text, so they work without running
 * anything.
 */
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Native;

/// <summary>
/// Reads and drives systemd service units, of the system instance or, with
/// --user, of the user instance.
/// </summary>
public sealed class Systemctl
{
    private readonly CommandRunner _commands;

    public Systemctl(CommandRunner commands) => _commands = commands;

    public static bool IsAvailable => CommandRunner.IsAvailable("systemctl");

    public async Task<IReadOnlyList<SystemdUnitFile>> ListUnitFilesAsync(
        bool user = false, string? stateFilter = null, CancellationToken ct = default)
    {
        // --no-legend and --plain drop the header, footer and tree marks, so each line holds only
        // the columns the parser splits on.
        var args = new List<string> { "list-unit-files", "--type=service", "--no-legend", "--plain", "--no-pager" };
        // Inserting at index 0 keeps --user ahead of the verb.
        if (user) args.Insert(0, "--user");
        if (stateFilter != null) args.Add("--state=" + stateFilter);

        var r = await _commands.RunAsync("systemctl", args, ct).ConfigureAwait(false);
        return r.Success ? ParseUnitFiles(r.StdOut) : Array.Empty<SystemdUnitFile>();
    }

    /// <summary>
    /// Lines with fewer than two fields are skipped, and a missing third column becomes an empty
    /// preset; "foo.service enabled enabled" gives Name foo.service, State enabled, Preset enabled.
    /// </summary>
    public static IReadOnlyList<SystemdUnitFile> ParseUnitFiles(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
              .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
              .Where(p => p.Length >= 2)
              .Select(p => new SystemdUnitFile(
                  p[0],
                  p[1],
                  p.Length > 2 ? p[2] : ""))
              .ToList();

    public async Task<IReadOnlyList<SystemdUnit>> ListUnitsAsync(bool user = false, CancellationToken ct = default)
    {
        var args = new List<string> { "list-units", "--type=service", "--all", "--no-legend", "--plain", "--no-pager" };
        if (user) args.Insert(0, "--user");

        var r = await _commands.RunAsync("systemctl", args, ct).ConfigureAwait(false);
        return r.Success ? ParseUnits(r.StdOut) : Array.Empty<SystemdUnit>();
    }

    /// <summary>
    /// One line per unit, four whitespace separated columns and a free form
    /// description: unit load active sub description
    /// </summary>
    public static IReadOnlyList<SystemdUnit> ParseUnits(string output)
    {
        var list = new List<SystemdUnit>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 5 keeps spaces inside the description, so "ssh.service loaded active
            // running Secure Shell server" yields the description "Secure Shell server".
            var p = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 4) continue;
            list.Add(new SystemdUnit(p[0], p[1], p[2], p[3], p.Length > 4 ? p[4].Trim() : ""));
        }
        return list;
    }

    public async Task<bool> IsActiveAsync(string unit, bool user, CancellationToken ct)
    {
        var args = new List<string> { "is-active", "--quiet", unit };
        if (user) args.Insert(0, "--user");
        // With --quiet nothing is printed, so only exit code 0 counts as active.
        return (await _commands.RunAsync("systemctl", args, ct).ConfigureAwait(false)).ExitCode == 0;
    }

    /// <summary>`systemctl show -p &lt;prop&gt; --value &lt;unit&gt;`, a single property's value.</summary>
    public async Task<string?> PropertyAsync(string unit, string property, bool user, CancellationToken ct)
    {
        var args = new List<string> { "show", "-p", property, "--value", unit };
        if (user) args.Insert(0, "--user");
        var r = await _commands.RunAsync("systemctl", args, ct).ConfigureAwait(false);
        // Trim drops the trailing newline, and null tells a failed run apart from an empty value.
        return r.Success ? r.StdOut.Trim() : null;
    }
}
