using System.Text.RegularExpressions;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// What the privileged helper will execute on Vallevan's behalf.
///
/// The helper (com.vallevan.Helper) is a tiny root daemon. It must NEVER be a general
/// "run anything as root" service — that would turn any compromise of Vallevan (or of
/// any process able to connect to the socket) into instant system takeover.
///
/// So the helper does not decide. It checks each request against this policy and
/// refuses anything outside it.
///
/// What lives here:
///   • AllowedExecutables — the program NAMES permitted, e.g. "apt-get". PATH is
///     stripped for root processes, so a bare name like this resolves nowhere useful;
///     the helper resolves names through <see cref="SearchDirectories"/> instead.
///   • SearchDirectories — where those programs are allowed to come from. A request
///     can never introduce a directory; only this list is consulted.
///   • DeletableRoots — delete operations are confined to paths under these roots.
///     A delete request naming /etc/passwd is denied no matter who sends it.
///   • WritableFiles — an exact set of files overwritten wholesale. There is no
///     pattern matching here on purpose: an allow-list of *glob shapes* is exactly
///     how most helpers get their paths traversed.
/// </summary>
public sealed class HelperPolicy
{
    public HashSet<string> AllowedExecutables { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Directories a privileged executable may come from. Deliberately excludes
    /// /usr/local/bin, /snap/bin and everything a regular user can write to.
    /// </summary>
    public List<string> SearchDirectories { get; } =
    [
        "/usr/sbin", "/usr/bin", "/sbin", "/bin",
        "/usr/lib/systemd", "/lib/systemd",
    ];

    /// <summary>Directories whose contents the helper is allowed to remove.</summary>
    public List<string> DeletableRoots { get; } = [];

    /// <summary>Exact file paths the helper is allowed to overwrite, byte for byte.</summary>
    public HashSet<string> WritableFiles { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Allow a program only with this exact argument array. This is how a snapshot
    /// tool gets root without Vallevan admitting "run timeshift as root with anything".
    /// The helper matches the complete array, not a prefix.
    /// </summary>
    public Dictionary<string, List<string[]>> ExactCommands { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kernel attributes the helper may set to an integer in [min, max]. The path
    /// must be listed; the value is never passed to a shell or built into a path —
    /// it is parsed and bounded.
    /// </summary>
    public Dictionary<string, (int Min, int Max)> WritableSysfsValues { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only these variables survive to the privileged process: the ones a real update
    /// needs to do its work non-interactively. HOME, PATH, TMPDIR, proxy settings
    /// and friends are dropped, so a hostile request can neither redirect
    /// root-level config (HOME) nor choose shared library paths (*_PRELOAD).
    /// </summary>
    public HashSet<string> AllowedEnvironment { get; } = new(StringComparer.Ordinal)
    {
        "DEBIAN_FRONTEND", "DEBCONF_NONINTERACTIVE_SEEN", "NEEDRESTART_MODE", "LANG", "LC_ALL",
    };

    /// <summary>
    /// One operation — not open helper authority — is allowed to install a Debian
    /// package. It is an explicit all-or-off setting, disabled by default.
    /// </summary>
    public bool AllowUpdatePackage { get; set; }

    /// <summary>The only package name this helper may request, if enabled.</summary>
    public string? UpdatePackageName { get; set; }

    /// <summary>
    /// Authorize restarting affected services during an update. This separate flag
    /// is intentionally explicit: interrupting a desktop shell is a user decision.
    /// </summary>
    public bool AllowServiceRestarts { get; set; }

    /// <summary>Defense against hostile or broken packages filling the disk as root.</summary>
    public long MaxUpdatePackageBytes { get; set; }
    public List<string[]> UpdatePackageCommands { get; } = [];

    public HelperPolicy Allow(params string[] executables)
    {
        foreach (string e in executables) AllowedExecutables.Add(e);
        return this;
    }

    /// <summary>
    /// Permit a snapshot program with exactly this argument shape. The helper must
    /// also resolve the path inside a trusted directory and match every argument
    /// literally; Vallevan can then request only these privileged snapshot invocations.
    /// </summary>
    public HelperPolicy AllowExact(string executable, params string[] args)
    {
        if (!ExactCommands.TryGetValue(executable, out List<string[]>? list))
            ExactCommands[executable] = list = [];
        list.Add(args.ToArray());
        return this;
    }

    /// <summary>
    /// May this binary be run with exactly these arguments, as root?
    ///
    /// Every argument is pinned, positionally, because the program is root and its
    /// arguments decide what it does — `timeshift --create --snapshot-device …`
    /// is the difference between a snapshot and reads on an arbitrary device.
    ///
    /// Like the executable allow-list, this matches NAMES against fixed SHAPES; it
    /// never evaluates anything.
    /// </summary>
    public string? ResolveExactCommand(string? file, IReadOnlyList<string> args)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        if (!Path.IsPathRooted(file) && (file.Contains('/') || file.Contains('\\'))) return null;

        string name = Path.GetFileName(file);
        if (!ExactCommands.TryGetValue(name, out List<string[]>? shapes)
            || !shapes.Any(a => a.SequenceEqual(args, StringComparer.Ordinal)))
        {
            return null;
        }

        if (Path.IsPathRooted(file))
        {
            string full = Path.GetFullPath(file);
            if (!SearchDirectories.Any(d => full.StartsWith(d.TrimEnd('/') + "/", StringComparison.Ordinal))
                || !File.Exists(full))
                return null;
            return full;
        }
        return SearchDirectories.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
    }

    public HelperPolicy AllowDelete(params string[] roots)
    {
        foreach (string r in roots) DeletableRoots.Add(Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        return this;
    }

    public HelperPolicy AllowWrite(params string[] files)
    {
        foreach (string f in files) WritableFiles.Add(f);
        return this;
    }

    /// <summary>
    /// Resolve the program the helper will execute.
    ///
    /// The caller may name a file by its full path (a system helper under /usr/lib,
    /// say) or by its bare name. Either way the result has to land in the policy.
    /// A bare name is then resolved to a concrete path through the policy's own
    /// directories — it is never handed to a shell or left for PATH to work out.
    /// </summary>
    public string? ResolveExecutable(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;

        if (!Path.IsPathRooted(file) && (file.Contains('/') || file.Contains('\\'))) return null;

        string name = Path.GetFileName(file);
        if (!AllowedExecutables.Contains(name)) return null;

        if (Path.IsPathRooted(file))
        {
            // Absolute, but still confined to the policy's directories and to an
            // existing file. This is what lets a system helper under /usr/lib be
            // named precisely while never becoming general arbitrary execution.
            string full = Path.GetFullPath(file);
            if (!SearchDirectories.Any(d => full.StartsWith(d.TrimEnd('/') + "/", StringComparison.Ordinal)))
                return null;
            return File.Exists(full) ? full : null;
        }

        // By name: only by name, and only here. No caller-supplied directory can
        // widen this list.
        foreach (string dir in SearchDirectories)
        {
            string candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>True if <paramref name="path"/> lies under one of the deletable roots.</summary>
    public bool MayDelete(string path)
    {
        if (!Path.IsPathRooted(path)) return false;
        string full = Path.GetFullPath(path);
        // A request must name a concrete path, not one that still needs
        // normalising to reach its root — otherwise `/var/crash/../etc` would
        // sail through a naive prefix check.
        if (full != path || path.Contains("/../", StringComparison.Ordinal)) return false;
        return DeletableRoots.Any(r => full.StartsWith(r, StringComparison.Ordinal));
    }

    public bool MayWrite(string path) =>
        Path.IsPathRooted(path)
        && Path.GetFullPath(path) == path
        && WritableFiles.Contains(path);

    public bool MayWriteSysfs(string path, string value)
    {
        if (string.IsNullOrEmpty(path) || !WritableSysfsValues.TryGetValue(path, out var range))
            return false;

        string text = (value ?? "").Trim();
        if (text.Length is > 3 or 0 || !text.All(char.IsAsciiDigit)) return false;
        int parsed = int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        return parsed >= range.Min && parsed <= range.Max;
    }

    public HelperPolicy AllowSysfsValue(int min, int max, params string[] paths)
    {
        foreach (string path in paths) WritableSysfsValues[path] = (min, max);
        return this;
    }

    /// <summary>The per-battery kernel attribute for an end-charge threshold.</summary>
    public static string ChargeEndThresholdPath(string battery) =>
        "/sys/class/power_supply/" + battery + "/charge_control_end_threshold";

    public bool MayInstallPackage(string? path)
    {
        if (!AllowUpdatePackage || string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
            return false;
        // Require the exact staging directory Vallevan owns and a normalized path so a
        // name like ../../etc/passwd cannot satisfy the architecture/version pattern.
        if (Path.GetFullPath(path) != path || path.Contains("/../", StringComparison.Ordinal)
            || path.Contains("/./", StringComparison.Ordinal)
            || !UpdatePackageFile.IsMatch(Path.GetFileName(path)))
            return false;
        string? dir = Path.GetDirectoryName(path);
        return dir is not null && Path.GetFileName(dir) == "guncelleme"
            && Path.GetFileName(Path.GetDirectoryName(dir)) == "vallevan";
    }

    static readonly Regex UpdatePackageFile =
        new(@"^vallevan_[0-9]+\.[0-9]+\.[0-9]+_amd64\.deb$", RegexOptions.CultureInvariant);
    public static readonly string[] ChargeLimitBatteryNames =
    { "BAT0", "BAT1", "BAT2", "BAT3", "BATT", "BATC", "CMB0", "CMB1" };

    /// <summary>
    /// Locate a named executable inside the policy's directories. Used for helper
    /// binaries located by role (the GPU switcher) rather than by a caller path.
    /// </summary>
    public string? FindTrusted(string name)
    {
        if (name.Contains('/')) return null;
        return SearchDirectories.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The policy for a stock Ubuntu/Debian desktop.
    /// </summary>
    public static HelperPolicy Linux() => new HelperPolicy()
        .Allow(
            "apt-get", "apt", "apt-mark", "dpkg", "journalctl", "snap", "systemctl", "sysctl",
            "ufw", "flatpak", "fwupdmgr", "kill", "fstrim", "docker", "update-grub", "timedatectl",
            "ubuntu-drivers", "e4defrag", "btrfs", "resolvectl", "nmcli",
            "dpkg-reconfigure", "pro")
        .AllowDelete("/var/crash", "/var/lib/systemd/coredump", "/var/log", "/var/cache/apt/archives", "/tmp", "/var/tmp", "/var/lib/snapd/cache")
        .AllowWrite("/etc/apt/apt.conf.d/20auto-upgrades", "/etc/ssh/sshd_config.d/90-vallevan.conf",
                    "/etc/systemd/journald.conf.d/90-vallevan.conf", "/etc/sysctl.d/90-vallevan.conf")
        // Configuration files of crash reporting, usage statistics and MOTD news.
        .AllowWrite("/etc/default/apport", "/etc/default/whoopsie", "/etc/popularity-contest.conf", "/etc/default/motd-news")
        // Snapshots must run as root. These binaries therefore get a privileged
        // path only with Vallevan's exact creation shape.
        .AllowExact("timeshift", Vallevan.Core.Journal.SnapshotCommands.TimeshiftArgs)
        .AllowExact("snapper", Vallevan.Core.Journal.SnapshotCommands.SnapperArgs)
        .AllowSysfsValue(1, 100, ChargeLimitBatteryNames.Select(ChargeEndThresholdPath).ToArray())
        // Updates need the narrow Vallevan authorization, not general root access.
        .AllowVallevanUpdates()
        .AllowOutdatedServiceRestarts();

    public HelperPolicy AllowOutdatedServiceRestarts()
    {
        AllowServiceRestarts = true;
        return this;
    }

    public HelperPolicy AllowVallevanUpdates()
    {
        AllowUpdatePackage = true;
        UpdatePackageName = "vallevan";
        MaxUpdatePackageBytes = 512L * 1024 * 1024;
        // No dpkg --force-* options: if a package needs one, it is not an
        // everyday Vallevan update by this policy.
        UpdatePackageCommands.Add(["apt-get", "install", "-y", "--no-remove", "-o", "DPkg::Lock::Timeout=120"]);
        UpdatePackageCommands.Add(["dpkg", "-i"]);
        return this;
    }
}
