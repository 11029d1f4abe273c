using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// A mitigation the engine folded into a category. Carries the same
/// <c>fix=Security:</c> token the Windows puller emits, so the engine's
/// Security heading — and its undo — read identically on every OS.
/// </summary>
/// <param name="Fix">Bare <c>Security:</c> token, e.g. <c>Security:Disable_Cups</c>.</param>
/// <param name="Text">Display line, e.g. <c>Stop and disable cups</c>.</param>
/// <param name="Mode">For <c>systemctl enable --now</c>: the enablement of the unit being
/// acted on, recorded (bare or <c>--now</c>). <c>Security:Revert_Undo_enable</c> restores
/// exactly it — disabling would leave a service that was enabled before the mitigation off
/// after it. Ignored for tokens that do not apply a unit.</param>
/// <param name="Modes">The same, when one mitigation enables several units
/// (<c>cups-browsed</c> listens on :631 alongside <c>cups</c>), keyed by unit. Takes
/// precedence over <paramref name="Mode" /> and is what the undo reads, so multi-unit
/// state survives the report's undo notes.</param>
public sealed record SecurityUndo(
    string Fix,
    string? Text = null,
    int? Mode = null,
    Dictionary<string, int>? Modes = null);

/// <summary>
/// Everything the security logic reads, gathered once. Nullable throughout: null means the
/// signal was unobtainable on this host — unreadable file, absent tool — and every rule must
/// go quiet on that rather than assume "off". That is the difference between a finding and
/// a guess.
/// </summary>
public sealed record LinuxSecurityProbe
{
    /// <summary>
    /// Whether ufw is present at all, kept apart from the boot-time setting and the live state,
    /// since an installed but inactive ufw is a different finding from no ufw. Null means it could
    /// not be determined, and rules reading it stay quiet rather than treat that as "not
    /// installed".
    /// </summary>
    public bool? UfwInstalled { get; init; }

    /// <summary>ENABLED=yes in /etc/ufw/ufw.conf — the boot-time setting. Null when unknown.</summary>
    public bool? UfwEnabledInConfig { get; init; }

    /// <summary>ufw reports active now. Null if unknown.</summary>
    public bool? UfwActive { get; init; }

    /// <summary>firewalld unit active now. Null when unknown — and a finding must be silent on unknown.</summary>
    public bool? FirewalldActive { get; init; }
    /// <summary>
    /// Unlike the nullable readings, this is never null: it defaults to an empty array, so rules
    /// can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ListeningSocket> ExposedListeners { get; init; } = Array.Empty<ListeningSocket>();
    /// <summary>
    /// Null when it could not be read, in which case rules stay silent. It is read together with
    /// AptAvailable, since a false AptAvailable means update settings are not something to look at
    /// on this host.
    /// </summary>
    public bool? UnattendedUpgradesConfigured { get; init; }

    /// <summary>
    /// Pending security updates counted from the repository indices —
    /// <c>apt-get -s upgrade</c>, upgrading only. That is the same set the upgrade step in this
    /// report ever installs: the ordinary updater runs the same simulation and never answers a
    /// prompt a kept package would raise, so a set larger than this is one the user never
    /// approved. A kept package is left for an operator's explicit choice of the matching
    /// <c>Security:Force_*</c> (dist-upgrade), which runs under the preview gate.
    /// </summary>
    public int SecurityUpdatesPending { get; init; }

    /// <summary>
    /// The queued security package names, distinct. Empty when the update list could not be
    /// obtained; the count stays authoritative, so a failed listing degrades the description,
    /// never the finding.
    /// </summary>
    public IReadOnlyList<string> SecurityUpdatePackages { get; init; } = Array.Empty<string>();

    /// <summary>Is apt present at all. False means "security updates" is not a concept to look at.</summary>
    public bool? AptAvailable { get; init; }

    /// <summary>
    /// Whether the lock screen activates on idle, from GNOME's per-user dconf value —
    /// <c>/etc/gdm3/greeter.dconf-defaults</c> is the machine policy and deliberately not it.
    /// Null when no reading was possible, including every headless boot: GSettings with no schema
    /// dir and no backend plainly cannot answer, so headless hosts stay clean.
    /// </summary>
    public bool? ScreenLockEnabled { get; init; }

    /// <summary>
    /// Whether the display goes idle at all — dconf key <c>idle-delay</c>, in seconds, 0 meaning
    /// idle detection is off. The machine locks only because the screen first went black.
    /// Null when no reading was possible.
    /// </summary>
    public int? IdleDelaySeconds { get; init; }

    /// <summary>
    /// GDM's <c>AutomaticLoginEnable</c>, resolved across the drop-ins GDM reads instead of being
    /// skipped. When unsure — an included directory that cannot be listed — this is absent rather
    /// than true: an unverified negative must not be recorded as a confirmed exposure.
    /// </summary>
    public bool? AutoLoginEnabled { get; init; }

    /// <summary>
    /// Whether a LUKS volume is present, found from the crypto type itself. Calling this
    /// "encrypted" would overstate it: a LUKS volume can be plain dm-crypt/aes-cbc-essiv, which
    /// protects little against an offline attacker. alg=aes-xts-plain64 marks the modern mode,
    /// and the suggestion says that.
    /// </summary>
    public bool? LuksPresent { get; init; }

    /// <summary>
    /// SecureBoot from the SecureBoot variable, read past its attribute prefix.
    /// </summary>
    public bool? SecureBoot { get; init; }

    /// <summary>
    /// Whether the SSH service is running, from the active unit — not from having sshd_config on
    /// disk, which says only that the package is present.
    /// </summary>
    public bool? SshdActive { get; init; }

    /// <summary>
    /// The effective <c>PermitRootLogin</c>, resolved through sshd_config.d (OpenSSH: first
    /// obtained value wins, files in lexical order) and lower-cased, or null when nothing could
    /// be read or the directive is not set, in which case sshd's own default applies.
    /// </summary>
    public string? SshPermitRootLogin { get; init; }

    /// <summary>
    /// The effective <c>PasswordAuthentication</c>, resolved like
    /// <see cref="SshPermitRootLogin"/>, lower-cased, or null when nothing could be read.
    /// </summary>
    public string? SshPasswordAuthentication { get; init; }

    /// <summary>
    /// Mode of <c>/etc/ssh</c> — sshd is strict about these, and a group-writable config
    /// lets anything in that group configure the daemon.
    /// </summary>
    public UnixFileMode? SshDirMode { get; init; }

    /// <summary>
    /// Full paths of private keys in a loose installer <c>ssh_host_*_key</c> mode, empty when
    /// none.
    /// </summary>
    public IReadOnlyList<string> LoosePrivateKeys { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether AppArmor LSM is active, from <c>/sys/module/apparmor/parameters/enabled</c>.
    /// </summary>
    public bool? AppArmorEnabled { get; init; }

    /// <summary>
    /// Repository URIs of sources not pointing at the release's own archive, from the apt
    /// indices, empty when every configured source is the system's own.
    /// </summary>
    public IReadOnlyList<string> ThirdPartySources { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The invoking user's home mode. A home that is group-writable relative to the user's
    /// <i>primary</i> group opens the same straight path as one writable by others.
    /// </summary>
    public UnixFileMode? HomeMode { get; init; }

    /// <summary>
    /// What the installed release claims about its own support, read from
    /// <c>DISTRIB_CODENAME</c> and the host's Ubuntu build EOL dates.
    /// Every finding here is about the release itself, and advice without the release's own
    /// support state is guessing at a different release — so it is carried the way a reading is.
    /// </summary>
    public ReleaseSupportInfo? Release { get; init; }

    /// <summary>
    /// The Hardware &amp; Security Inventory — the host's own account of its risk posture, the way the
    /// firmware reports it. Its sections are carried because they answer an HSI question this
    /// report phrases differently, so the priority merge corroborates rather than guesses.
    /// </summary>
    public HsiReport? Hsi { get; init; }

    /// <summary>
    /// Host date, injected rather than read in the rules, so no rule depends on the host clock.
    /// Null when not known: without it the support rule is silent and never re-announces a
    /// state it cannot place in time.
    /// </summary>
    public DateOnly? Today { get; init; }
}
