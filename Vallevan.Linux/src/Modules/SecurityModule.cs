/*
 * Audits a Linux machine's security settings and applies and reverts fixes for them. A scan fills
 * one immutable LinuxSecurityProbe record step by step: firewall, updates, session lock, file
 * permissions, SSH server, disk and boot state, release support and firmware. LinuxSecurityRules
 * turns the probe into SecurityCheck values, and each becomes a Finding that carries its check as
 * Payload. FixOneAsync dispatches on the check's FixId. Before a fix runs, CaptureBeforeAsync
 * saves the prior file text, gsettings value or permission bits as a SecurityUndo in the journal.
 * DescribeUndo and UndoAsync later read that record back to restore the earlier state.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// “Güvenlik Duvarı ve Ağ” kuralının Linux denetimi: güvenlik duvarı (ufw/firewalld),
/// otomatik güvenlik güncellemeleri (unattended-upgrades), ekran kilidi, ev dizini izni,
/// SSH anahtar izinleri, root SSH girişi ve disk şifreleme.</summary>
public sealed partial class SecurityModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// Serves as both the module Id and the ModuleId stamped on every Finding, so journal entries
    /// and findings can be matched back to this module.
    /// </summary>
    public const string ModuleKey = "security";

    /// <summary>
    /// Holds the command runners (plain and privileged) and user paths that every probe, fix and
    /// undo goes through.
    /// </summary>
    private readonly PlatformServices _s;

    /// <summary>Otomatik güvenlik güncellemelerinin yazıldığı dosya (Ubuntu/Debian).</summary>
    private const string AutoUpgradesFile = "/etc/apt/apt.conf.d/20auto-upgrades";

    /// <summary>SSH sertleştirmesinin yazıldığı drop-in dosyası.</summary>
    private const string SshDropIn = "/etc/ssh/sshd_config.d/90-vallevan.conf";
    /// <summary>
    /// Takes the shared platform services; the class keeps no other state between calls, so scans
    /// and fixes depend only on the machine.
    /// </summary>
    public SecurityModule(PlatformServices services) => _s = services;

    public override string Id => ModuleKey;
    public override string Name => L.T("Güvenlik Denetimi");
    public override string Description => L.T("Güvenlik duvarı, SSH, otomatik güncellemeler, sürümün destek süresi, ekran kilidi, dosya izinleri, disk şifreleme, önyükleme ayarları ve donanım güvenlik düzeyini denetler.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string FixVerb => L.T("Onar");

    /// <summary>
    /// Collects the probe, has the rule set evaluate it and maps each resulting check to a Finding;
    /// warnings is not written here.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
        => LinuxSecurityRules.Evaluate(await CollectAsync(progress, ct)
                .ConfigureAwait(false))
            .Select(ToFinding).ToList();

    /// <summary>
    /// A check is fixable and preselected exactly when it has a FixId, and auto-apply also needs
    /// the rule set to allow that FixId. The check itself is kept as Payload so fixes, actions and
    /// undo can read FixId, Items and OpenCommand later.
    /// </summary>
    public static Finding ToFinding(SecurityCheck c) => new()
    {
        Id = c.Id,
        ModuleId = ModuleKey,
        Group = c.Group,
        Title = c.Title,
        Detail = c.Detail,
        Severity = c.Severity,
        CanFix = c.FixId is not null,
        SelectedByDefault = c.FixId is not null,
        RequiresElevation = c.RequiresElevation,
        SafeToAutoApply = c.FixId is not null && LinuxSecurityRules.IsSafeToAutoApply(c.FixId),
        ManualSteps = c.ManualSteps,
        AcknowledgeForDays = c.AcknowledgeForDays,
        Items = c.Items ?? Array.Empty<string>(),
        Payload = c
    };

    /// <summary>
    /// Each section replaces the probe with a copy that sets only its own fields, so a field left
    /// null means "not checked or unknown" rather than "off".
    /// </summary>
    private async Task<LinuxSecurityProbe> CollectAsync(IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // The home path is read once here and reused for the home mode check and the .ssh
        // directory below.
        var home = _s.Paths.Home;
        var probe = new LinuxSecurityProbe();

        // ─── Güvenlik duvarı
        progress?.Report(new ScanProgress(L.T("Güvenlik duvarı")));
        // Treats ufw as installed if it is on the command search path or its usual binary exists,
        // so a sbin path missing from the search path still counts.
        var ufwInstalled = CommandRunner.IsAvailable("ufw") || File.Exists("/usr/sbin/ufw");
        probe = probe with { UfwInstalled = ufwInstalled };
        // Reads the ENABLED line from ufw.conf; e.g. " enabled=YES " passes after trim and
        // case-insensitive compare. Stays null when ufw is absent, so the rules can tell "not
        // installed" from "disabled".
        probe = probe with
        {
            UfwEnabledInConfig = ufwInstalled
                ? ProcFs.ReadLines("/etc/ufw/ufw.conf").Any(l => l.Trim().Equals("ENABLED=yes", StringComparison.OrdinalIgnoreCase))
                : null
        };
        // Runtime state is checked separately from the config flag, because the two can disagree.
        probe = probe with
        {
            UfwActive = ufwInstalled
                ? await IsActiveAsync("ufw", ct).ConfigureAwait(false)
                : null
        };
        // firewalld is queried whether or not ufw exists; without systemctl IsActiveAsync reports
        // false.
        probe = probe with { FirewalldActive = await IsActiveAsync("firewalld", ct).ConfigureAwait(false) };
        probe = probe with { ExposedListeners = ListeningSockets.DetectExposed() };

        // ─── Güncellemeler
        progress?.Report(new ScanProgress(L.T("Güncellemeler")));
        // The update section runs only where apt exists, so on other distributions its fields keep
        // their defaults.
        var aptAvailable = CommandRunner.IsAvailable("apt");
        probe = probe with { AptAvailable = aptAvailable };
        if (aptAvailable)
        {
            // A missing auto-upgrades file is read as an empty string, which the regex cannot
            // match, so it counts as not configured.
            var cfg = ProcFs.ReadText(AutoUpgradesFile) ?? "";
            var unattendedOn = UnattendedRegex().IsMatch(cfg);
            // The upgradable list may take long on a slow mirror, hence the two-minute limit; the
            // exit code is not checked and only stdout is parsed for security packages.
            var up = await _s.Commands.RunAsync("apt", new[] { "list", "--upgradable" }, ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            var pending = UpdatesModule.SecurityPackages(up.StdOut);
            probe = probe with
            {
                UnattendedUpgradesConfigured = unattendedOn,
                SecurityUpdatesPending = pending.Count,
                SecurityUpdatePackages = pending
            };
        }

        // ─── Oturum ayarları (gsettings = GNOME. KDE ~/.config kullanıyor;
        //      bu yüzden raporlanmıyor)
        progress?.Report(new ScanProgress(L.T("Oturum ayarları")));
        if (CommandRunner.IsAvailable("gsettings"))
        {
            var lockRes = await _s.Commands.RunAsync("gsettings", new[] { "get", "org.gnome.desktop.screensaver", "lock-enabled" }, ct).ConfigureAwait(false);
            var idleRes = await _s.Commands.RunAsync("gsettings", new[] { "get", "org.gnome.desktop.session", "idle-delay" }, ct).ConfigureAwait(false);
            // gsettings prints idle-delay as a typed value such as "uint32 300"; removing "uint32"
            // and trimming leaves "300", parsed as 300 seconds. A failed call or unparseable
            // output leaves the field null.
            probe = probe with
            {
                ScreenLockEnabled = lockRes.Success ? lockRes.StdOut.Trim() == "true" : null,
                IdleDelaySeconds = idleRes.Success && int.TryParse(idleRes.StdOut.Replace("uint32", "").Trim(), out var secs) ? secs : null
            };
        }
        // Tries the gdm3 config path first, then gdm; if neither can be read, auto-login stays
        // unknown rather than false.
        var gdmCfg = ProcFs.ReadText("/etc/gdm3/custom.conf") ?? ProcFs.ReadText("/etc/gdm/custom.conf");
        probe = probe with
        {
            AutoLoginEnabled = gdmCfg is null ? null : AutoLoginRegex().IsMatch(gdmCfg)
        };

        // If the home directory's mode can't be read, the exception is swallowed and HomeMode
        // keeps its default.
        try { probe = probe with { HomeMode = File.GetUnixFileMode(home) }; } catch { }
        var sshDir = Path.Combine(home, ".ssh");
        // The whole .ssh check is skipped when the directory is absent, leaving SshDirMode and
        // LoosePrivateKeys unset.
        if (Directory.Exists(sshDir))
        {
            var loose = new List<string>();
            UnixFileMode? dirMode = null;
            // Any failure while reading modes ends the loop early; the files already flagged are
            // still reported, and dirMode is set only if its read succeeded.
            try
            {
                dirMode = File.GetUnixFileMode(sshDir);
                foreach (var f in Directory.EnumerateFiles(sshDir))
                {
                    var name = Path.GetFileName(f);
                    // Genel açık anahtarlar ve known_hosts/config/authorized_keys gevşek olabilir —
                    // yalnız özel anahtarlar (.pub olmayanlar) kontrol ediliyor.
                    var meantToBeReadable = name.EndsWith(".pub", StringComparison.Ordinal) ||
                                             name is "known_hosts" or "known_hosts.old" or "config" or "authorized_keys" or "environment";
                    // Files treated as readable are skipped; every other file in .ssh is handled
                    // as a private key.
                    if (meantToBeReadable) continue;
                    var mode = File.GetUnixFileMode(f);
                    // Flags a key if group or others can read or write it: 0644 is flagged for
                    // GroupRead, 0600 is not, and 0710 passes because execute bits are not in the
                    // mask.
                    if ((mode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite)) != 0)
                        loose.Add(f);
                }
            }
            catch { /* erişilemediyse tarama atlanır */ }
            probe = probe with { SshDirMode = dirMode, LoosePrivateKeys = loose };
        }

        // ─── SSH sunucusu
        progress?.Report(new ScanProgress(L.T("SSH sunucusu")));
        // Debian-family systems name the unit ssh and others sshd, so both are tried; the second
        // check runs only if the first is inactive.
        var sshdActive = await IsActiveAsync("ssh", ct).ConfigureAwait(false)
                         || await IsActiveAsync("sshd", ct).ConfigureAwait(false);
        probe = probe with { SshdActive = sshdActive };
        // sshd config values are read only when a server is running, so on machines without one
        // the root-login and password fields stay null.
        if (sshdActive)
        {
            var effective = ReadSshdConfig();
            probe = probe with
            {
                SshPermitRootLogin = effective.GetValueOrDefault("permitrootlogin"),
                SshPasswordAuthentication = effective.GetValueOrDefault("passwordauthentication"),
            };
        }

        // ─── Sistem
        progress?.Report(new ScanProgress(L.T("Sistem")));
        if (CommandRunner.IsAvailable("lsblk"))
        {
            // With raw, no-heading output, lsblk prints one device type per line; any "crypt" line
            // counts as an encrypted device being present.
            var blk = await _s.Commands.RunAsync("lsblk", new[] { "-rno", "TYPE" }, ct).ConfigureAwait(false);
            if (blk.Success)
                probe = probe with { LuksPresent = blk.StdOutLines.Any(l => l.Trim() == "crypt") };
        }

        probe = probe with { SecureBoot = ReadSecureBoot(), };
        // The AppArmor parameter file holds "Y" or "N"; a missing file gives null, and any value
        // other than "Y" reads as disabled.
        var aaEnabled = ProcFs.ReadTrimmed("/sys/module/apparmor/parameters/enabled");
        probe = probe with
        {
            AppArmorEnabled = aaEnabled is null ? null : aaEnabled == "Y",
            ThirdPartySources = ThirdPartySources()
        };

        // ─── Sürüm desteği
        progress?.Report(new ScanProgress(L.T("Sürüm desteği")));
        // Today's date is stored in the probe as well as passed to release detection, so the rules
        // judge support end dates against the same day.
        var today = DateOnly.FromDateTime(DateTime.Now);
        probe = probe with { Today = today, Release = await ReleaseSupport.DetectAsync(_s.Commands, today, ct, null).ConfigureAwait(false) };

        // ─── Donanım güvenliği (fwupd; fwupdmgr yoksa — ör. sunucu — atlanır)
        if (CommandRunner.IsAvailable("fwupdmgr"))
        {
            progress?.Report(new ScanProgress(L.T("Donanım güvenliği (fwupd)")));
            // Passes the module key "security" as the fwupdmgr subcommand, with JSON output and a
            // 30-second limit.
            var fw = await _s.Commands.RunAsync(
                    "fwupdmgr", [ModuleKey, "--json"], ct, TimeSpan.FromSeconds(30))
                .ConfigureAwait(false);
            // A timeout leaves Hsi null; otherwise stdout is parsed whatever the exit code, and
            // FirmwareSecurity.Parse decides what it makes of it.
            probe = probe with
            {
                Hsi = fw.TimedOut ? null : FirmwareSecurity.Parse(fw.StdOut)
            };
        }

        return probe;
    }

    /// <summary>
    /// A unit counts as active only when systemctl exists and "is-active --quiet" exits 0; any
    /// other code, including an unknown unit, gives false.
    /// </summary>
    private async Task<bool> IsActiveAsync(string unit, CancellationToken ct)
    {
        if (!Systemctl.IsAvailable) return false;
        var res = await _s.Commands.RunAsync("systemctl", new[] { "is-active", "--quiet", unit }, ct).ConfigureAwait(false);
        return res.ExitCode == 0;
    }

    /// <summary>
    /// Etkin sshd yapılandırmasını okur: /etc/ssh/sshd_config.d/*.conf önce (alfabetik —
    /// ilk tanım kazanır; sshd'nin kendi davranışı), sonra /etc/ssh/sshd_config.
    /// "Match" sonrası bloklar atlanır. Gerçek “etkin” değerin bire bir sonucu değil,
    /// yönetici dosyalarından okunan tabandır.</summary>
    public static Dictionary<string, string> ReadSshdConfig(string? mainFile = null, string? dropInDir = null)
    {
        // Keys compare case-insensitively, so "PermitRootLogin" and "permitrootlogin" are the same
        // entry; the scan looks them up in lowercase.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        var dir = dropInDir ?? "/etc/ssh/sshd_config.d";
        if (Directory.Exists(dir))
        {
            // Drop-ins are sorted ordinally, so "50-cloud.conf" comes before "90-vallevan.conf";
            // an unreadable directory leaves only the main file.
            try { files.AddRange(Directory.EnumerateFiles(dir, "*.conf").OrderBy(f => f, StringComparer.Ordinal)); }
            catch { }
        }
        // The main file is added last, so any drop-in value for a key wins over sshd_config.
        files.Add(mainFile ?? "/etc/ssh/sshd_config");

        foreach (var f in files)
        {
            foreach (var raw in ProcFs.ReadLines(f))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // Stops reading the current file only, since later lines belong to a Match block;
                // the next file in the list is still read.
                if (line.StartsWith("Match ", StringComparison.OrdinalIgnoreCase)) break;
                // Splits into at most key and value: "PermitRootLogin no" gives key
                // "PermitRootLogin" and value "no"; a line with only a key has one part and is
                // dropped.
                var parts = line.Split(new[] { ' ', '\t', '=' }, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // TryAdd keeps the first value seen, so if 50-cloud.conf says
                // PasswordAuthentication yes and the main file says no, the result is yes.
                if (parts.Length == 2) result.TryAdd(parts[0], parts[1]);
            }
        }
        return result;
    }

    /// <summary>efivars SecureBoot değişkeni: 4 baytlık nitelik (attribute) + 1 bayt değer — 5. bayt = 1 → açık.
    /// EFI yoksa (BIOS/eski sistem) ya da okunamadı ise null.</summary>
    internal static bool? ReadSecureBoot()
    {
        try
        {
            const string VarFile = "/sys/firmware/efi/efivars/SecureBoot-8be4df61-93ca-11d2-aa0d-00e098032b8c";
            if (!File.Exists(VarFile)) return Directory.Exists("/sys/firmware/efi") ? null : null; // EFI yok = BIOS; bilinemez
            var bytes = File.ReadAllBytes(VarFile);
            // The variable's data begins after four attribute bytes, so byte index 4 is the flag;
            // a shorter file or an unreadable one gives null.
            return bytes.Length >= 5 ? bytes[4] == 1 : null;
        }
        catch { return null; }
    }

    /// <summary>Üçüncü taraf APT depolarının listesi.</summary>
    private static IReadOnlyList<string> ThirdPartySources()
    {
        try
        {
            // Without the sources.list.d directory there are no extra sources to report, so an
            // empty list is returned.
            if (!Directory.Exists("/etc/apt/sources.list.d")) return Array.Empty<string>();
            // Keeps only .list and .sources files, drops names starting with "ubuntu" or "debian"
            // in any case, and returns bare names sorted; e.g. "docker.list" becomes "docker".
            return Directory.EnumerateFiles("/etc/apt/sources.list.d")
                .Where(f => f.EndsWith(".list", StringComparison.Ordinal) || f.EndsWith(".sources", StringComparison.Ordinal))
                .Where(f => !Path.GetFileName(f).StartsWith("ubuntu", StringComparison.OrdinalIgnoreCase)
                            && !Path.GetFileName(f).StartsWith("debian", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .OrderBy(n => n)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Payload is always set by ToFinding, so the cast relies on findings passed here having
        // come from this module.
        var c = (SecurityCheck)finding.Payload!;
        // Only I/O and permission errors are turned into a failed outcome; any other exception
        // reaches the caller.
        try
        {
            switch (c.FixId)
            {
                case "ufw-install":
                    {
                        // Runs apt-get through env so DEBIAN_FRONTEND stops debconf prompts;
                        // --no-remove makes apt fail rather than remove packages to satisfy the
                        // install.
                        var inst = await _s.Privileged.RunAsync(
                                "env", new[] { "DEBIAN_FRONTEND=noninteractive", "apt-get", "install", "-y", "--no-remove", "ufw" },
                                ct, TimeSpan.FromMinutes(15)).ConfigureAwait(false);
                        if (!inst.Success)
                            return new FixOutcome(finding, false, 0,
                                L.T($"ufw kurulamadı: {UpdatesModule.DescribeAptFailure(inst)}"));
                        // Installation alone does not turn the firewall on; the same guarded
                        // enable path as "ufw-enable" follows.
                        return await EnableFirewallSafelyAsync(finding, ct).ConfigureAwait(false);
                    }

                case "ufw-enable":
                    return await EnableFirewallSafelyAsync(finding, ct).ConfigureAwait(false);
                case "unattended-enable":
                    return await EnableUnattendedUpgradesAsync(finding, ct).ConfigureAwait(false);
                case "sec-updates-install":
                    return await InstallSecurityUpdatesAsync(finding, ct).ConfigureAwait(false);
                case "screenlock-enable":
                    {
                        var r = await _s.Commands.RunAsync(
                            "gsettings", new[] { "set", "org.gnome.desktop.screensaver", "lock-enabled", "true" }, ct).ConfigureAwait(false);
                        return r.Success ? new FixOutcome(finding, true, 0, null) : new FixOutcome(finding, false, 0, r.ErrorSummary);
                    }
                case "idle-delay":
                    {
                        // The value is written in gsettings' typed form, which sets the idle delay
                        // to 300 seconds.
                        var r = await _s.Commands.RunAsync(
                            // 300 saniye = 5 dakika
                            "gsettings", new[] { "set", "org.gnome.desktop.session", "idle-delay", "uint32 300" }, ct).ConfigureAwait(false);
                        return r.Success ? new FixOutcome(finding, true, 0, null) : new FixOutcome(finding, false, 0, r.ErrorSummary);
                    }
                case "home-perms":
                    // Runs with the user's own rights and sets mode 0750: owner full access, group
                    // read and traverse, nothing for others.
                    File.SetUnixFileMode(_s.Paths.Home, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute);
                    return new FixOutcome(finding, true, 0, null);
                case "ssh-perms":
                    // ~/.ssh 700 (kullanıcı r/w/exec) + özel anahtarlar 600.
                    File.SetUnixFileMode(Path.Combine(_s.Paths.Home, ".ssh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    foreach (var f in c.Items ?? Array.Empty<string>())
                        if (File.Exists(f)) File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    return new FixOutcome(finding, true, 0, null);
                case "ssh-root-disable":
                    {
                        // Writing the drop-in replaces the whole file. Because the earliest
                        // definition wins, a drop-in sorting before this one that sets
                        // PermitRootLogin would still take effect.
                        const string Content = "# Vallevan: root girişi kapatıldı\nPermitRootLogin no\n";
                        var res = await _s.Privileged.WriteFileAsync(SshDropIn, Content, ct).ConfigureAwait(false);
                        if (!res.Success) return new FixOutcome(finding, false, 0, res.ErrorSummary);
                        // Tries reload on the ssh unit, then on sshd, matching the two unit names
                        // checked during the scan; the file stays written even if both fail.
                        var reload = await _s.Privileged.RunAsync("systemctl", new[] { "reload", "ssh" }, ct).ConfigureAwait(false);
                        if (!reload.Success)
                            reload = await _s.Privileged.RunAsync("systemctl", new[] { "reload", "sshd" }, ct).ConfigureAwait(false);
                        return reload.Success
                            ? new FixOutcome(finding, true, 0, null)
                            : new FixOutcome(finding, false, 0, L.T($"Ayar yazıldı ama ssh yeniden yüklenemedi: {reload.ErrorSummary}"));
                    }
                default:
                    return new FixOutcome(finding, false, 0, L.T("Bu bulgunun otomatik onarımı yok."));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new FixOutcome(finding, false, 0, ex.Message);
        }
    }

    /// <summary>Açmadan önce dinleyen portlar için ufw'ya yerel ağdan erişim kuralı ekler
    /// (kural yokken dinleyen hizmet varken açmak onları kilitleyebilirdi). Yerel alt ağ
    /// tespit edilemezse açılmaz: hizmetler erişilemez kalabilirdi.</summary>
    private async Task<FixOutcome> EnableFirewallSafelyAsync(Finding finding, CancellationToken ct)
    {
        // Listeners are detected again at fix time, not taken from the scan, so services started
        // since the scan are covered.
        var listeners = ListeningSockets.DetectExposed();
        if (listeners.Count > 0)
        {
            // With listeners present, enabling goes ahead only if a local subnet can be found to
            // allow them from; with none, ufw is enabled straight away.
            var subnet = await LocalSubnet.DetectAsync(_s.Commands, ct).ConfigureAwait(false);
            if (subnet is null)
                return new FixOutcome(finding, false, 0,
                    L.T($"Yerel ağ bulunamadığı için etkinleştirilmedi: {string.Join(", ", listeners.Select(ListeningSockets.DisplayName))} servisleri erişilemez kalabilirdi.") + " " +
                    L.T("Elle etkinleştirmeden önce bu servisler için 'sudo ufw allow from <yerel-ağınız> to any port <port>' ile kural ekleyin."));

            var failures = new List<string>();
            foreach (var group in listeners.GroupBy(s => (s.Port, s.Protocol)))
            {
                var r = await _s.Privileged.RunAsync(
                        "ufw",
                        ["allow", "from", subnet, "to", "any", "port", group.Key.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), "proto", group.Key.Protocol],
                        ct)
                    .ConfigureAwait(false);
                if (!r.Success) failures.Add($"{ListeningSockets.DisplayName(group.First())}: {r.ErrorSummary}");
            }
            // If any rule failed, ufw is left off even though the other rules were added.
            if (failures.Count > 0)
                return new FixOutcome(finding, false, 0,
                    L.T($"Bazı servisler için koruma kuralı eklenemediğinden etkinleştirilmedi: {string.Join("; ", failures)}."));
        }

        // --force skips ufw's interactive confirmation, which would otherwise wait for input.
        var result = await _s.Privileged.RunAsync("ufw", new[] { "--force", "enable" }, ct).ConfigureAwait(false);
        return result.Success
            ? new FixOutcome(finding, true, 0, null)
            : new FixOutcome(finding, false, 0, result.ErrorSummary);
    }

    private async Task<FixOutcome> EnableUnattendedUpgradesAsync(Finding finding, CancellationToken ct)
    {
        // dpkg-query prints the package status; only "install ok installed" counts as present, so
        // half-installed or removed states lead to a fresh install.
        var pkg = await _s.Commands.RunAsync("dpkg-query", new[] { "-W", "-f=${Status}", "unattended-upgrades" }, ct).ConfigureAwait(false);
        if (!pkg.StdOut.Contains("install ok installed", StringComparison.Ordinal))
        {
            var install = await _s.Privileged.RunAsync(
                    "env", new[] { "DEBIAN_FRONTEND=noninteractive", "apt-get", "install", "-y", "--no-remove", "unattended-upgrades" },
                    ct, TimeSpan.FromMinutes(15)).ConfigureAwait(false);
            if (!install.Success)
                return new FixOutcome(finding, false, 0,
                    L.T($"unattended-upgrades kurulamadı: {UpdatesModule.DescribeAptFailure(install)}"));
        }

        // `dpkg-reconfigure -pmedium unattended-upgrades` benzeri bir ayardır: bu iki satırı yaz.
        const string Content =
            "APT::Periodic::Update-Package-Lists \"1\";\n" +
            "APT::Periodic::Unattended-Upgrade \"1\";\n";
        // Overwrites the whole file; its earlier content was saved by CaptureBeforeAsync so undo
        // can write it back.
        var res = await _s.Privileged.WriteFileAsync(AutoUpgradesFile, Content, ct).ConfigureAwait(false);
        return res.Success ? new FixOutcome(finding, true, 0, null) : new FixOutcome(finding, false, 0, res.ErrorSummary);
    }

    /// <summary>Bekleyen güvenlik güncellemelerini kurar: yükseltilebilir paket listesi
    /// yeniden okunur ve yalnız güvenlik paketleri yükseltilir.</summary>
    private async Task<FixOutcome> InstallSecurityUpdatesAsync(Finding finding, CancellationToken ct)
    {
        // The list is read again at fix time, so packages upgraded since the scan are not passed
        // to apt.
        var list = await _s.Commands.RunAsync(
                "apt", ["list", "--upgradable"], ct, TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
        if (!list.Success)
            return new FixOutcome(finding, false, 0,
                L.T($"Güncelleme listesi okunamadı: {list.ErrorSummary}"));

        var packages = UpdatesModule.SecurityPackages(list.StdOut);
        // No pending security packages counts as success with nothing done.
        if (packages.Count == 0) return new FixOutcome(finding, true, 0, null);

        // AptUpgradeArgs builds the full env/apt-get argument list for just these packages; the
        // 45-minute limit allows for large downloads.
        var apply = await _s.Privileged.RunAsync(
                "env", UpdatesModule.AptUpgradeArgs(packages),
                ct, TimeSpan.FromMinutes(45))
            .ConfigureAwait(false);
        return apply.Success
            ? new FixOutcome(finding, true, 0, null)
            : new FixOutcome(finding, false, 0, UpdatesModule.DescribeAptFailure(apply));
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // The single "open" action is offered only for checks that carry an OpenCommand.
        if (finding.Payload is not SecurityCheck c || c.OpenCommand is null)
            return Array.Empty<FindingAction>();
        return new[] { new FindingAction("open", L.T("Ayarları aç")) };
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not SecurityCheck { OpenCommand: { } cmd })
            return ActionResult.Fail(L.T("Bilinmeyen eylem."));
        // Each space-separated word becomes one argument and no shell parses them, so quoting or
        // redirection in OpenCommand has no effect.
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(parts[0]) { UseShellExecute = false };
            foreach (var a in parts.Skip(1)) psi.ArgumentList.Add(a);
            // The started process is not waited on; success means only that it launched.
            System.Diagnostics.Process.Start(psi);
            await Task.CompletedTask;
            return ActionResult.Ok();
        }
        catch (Exception ex) { return ActionResult.Fail(ex.Message); }
    }

    /// <summary>
    /// Matches the Unattended-Upgrade key set to "1" anywhere in the file; "0" or a missing key
    /// leaves it off.
    /// </summary>
    [GeneratedRegex(@"APT::Periodic::Unattended-Upgrade\s+""1""")]
    private static partial Regex UnattendedRegex();

    /// <summary>
    /// Multiline lets ^ and $ match each line, so a commented "#AutomaticLoginEnable=true" line
    /// fails the match because '#' is not whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*AutomaticLoginEnable\s*=\s*true\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex AutoLoginRegex();

    // ─── Geri alma ─────────────────────────────────────────────────────────────

    /// <summary>Onarım öncesi dosya/ayar/izin durumunu günlük için yakalar; geri almada
    /// kullanılır.</summary>
    public async Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction? action, CancellationToken ct)
    {
        // Actions change nothing worth restoring, so only fixes get a capture.
        if (action is not null) return null;
        var c = finding.Payload as SecurityCheck;
        if (c?.FixId is null) return null;

        // Each fix saves only what its undo needs: file text, a gsettings value, a single mode or
        // a path-to-mode map. ufw fixes save nothing because their undo just disables ufw, and
        // unlisted fixes such as "sec-updates-install" get no record.
        var o = c.FixId switch
        {
            "ufw-install" or "ufw-enable" =>
                new SecurityUndo(c.FixId, null, null, null),
            "unattended-enable" =>
                new SecurityUndo(c.FixId, ProcFs.ReadText(AutoUpgradesFile), null, null),
            "ssh-root-disable" =>
                new SecurityUndo(c.FixId, ProcFs.ReadText(SshDropIn), null, null),
            "screenlock-enable" =>
                new SecurityUndo(c.FixId,
                    await GsettingsGetAsync("org.gnome.desktop.screensaver", "lock-enabled", ct).ConfigureAwait(false),
                    null, null),
            "idle-delay" =>
                new SecurityUndo(c.FixId,
                    await GsettingsGetAsync("org.gnome.desktop.session", "idle-delay", ct).ConfigureAwait(false),
                    null, null),
            "home-perms" =>
                new SecurityUndo(c.FixId, null, TryMode(_s.Paths.Home), null),
            "ssh-perms" =>
                new SecurityUndo(c.FixId, null, null, SshModes(c)),
            _ => null
        };
        // A null record leaves the journal entry with nothing to restore.
        return o is not null ? JournalJson.ToElement(o) : null;
    }

    /// <summary>Günlük kaydı: başarılı bir onarım, öncesinde yakalanan hâl varsa geri
    /// alınabilir; güvenlik güncellemesi kurulumu gibi yakalanacak hâli olmayanlar geri alınamaz.</summary>
    public UndoInfo? DescribeUndo(AppliedChange change)
    {
        // Actions ("open settings") and failed fixes change nothing worth recording.
        if (!change.Success || change.Action is not null
            || change.Finding.Payload is not SecurityCheck { FixId: { } fix })
            return null;
        // A successful fix whose record reads back is undoable; when no record deserializes, the
        // change is logged as not reversible.
        return JournalJson.FromElement<SecurityUndo>(change.Before) is { } undo
            ? UndoInfo.Undoable(undo, FixTitle(fix), ChangeKind.Setting)
            : UndoInfo.NotReversible(L.T("Bu onarım geri alınamıyor."), FixTitle(fix), ChangeKind.Setting);
    }

    /// <summary>Geri alma: ufw'yi kapatır; otomatik güncelleme ayarını, SSH drop-in
    /// dosyasını, ev/ssh dizin/dosya izinlerini ve gsettings değerlerini önceki
    /// hâline döndürür.</summary>
    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // A record without a Fix name can't be dispatched, so undo fails before touching anything.
        if (entry.UndoAs<SecurityUndo>() is not { Fix: { Length: > 0 } } d)
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        try
        {
            switch (d.Fix)
            {
                // Undo only disables ufw; the package stays installed and the allow rules added
                // before enabling remain.
                case "ufw-install" or "ufw-enable":
                    {
                        var r = await _s.Privileged.RunAsync("ufw", new[] { "disable" }, ct).ConfigureAwait(false);
                        return r.Success
                            ? UndoResult.Ok(L.T("Güvenlik duvarı (ufw) kapatıldı."))
                            : UndoResult.Fail(r.ErrorSummary);
                    }
                case "unattended-enable":
                    {
                        // If there was no file before the fix, both periodic settings are written
                        // as "0" instead of deleting the file.
                        var content = d.Text ?? "APT::Periodic::Update-Package-Lists \"0\";\nAPT::Periodic::Unattended-Upgrade \"0\";\n";
                        var r = await _s.Privileged.WriteFileAsync(AutoUpgradesFile, content, ct).ConfigureAwait(false);
                        return r.Success
                            ? UndoResult.Ok(L.T("Otomatik güncelleme ayarı önceki hâline döndü."))
                            : UndoResult.Fail(r.ErrorSummary);
                    }
                case "ssh-root-disable":
                    {
                        // With no earlier drop-in, a file holding only a comment is written in its
                        // place, so the PermitRootLogin line no longer applies after the reload.
                        var content = d.Text ?? "# Vallevan: root girişi kapatma geri alındı (bu dosyada ayar yok)\n";
                        var wr = await _s.Privileged.WriteFileAsync(SshDropIn, content, ct).ConfigureAwait(false);
                        if (!wr.Success) return UndoResult.Fail(wr.ErrorSummary);
                        var r = await _s.Privileged.RunAsync("systemctl", new[] { "reload", "ssh" }, ct).ConfigureAwait(false);
                        if (!r.Success)
                            r = await _s.Privileged.RunAsync("systemctl", new[] { "reload", "sshd" }, ct).ConfigureAwait(false);
                        return r.Success
                            ? UndoResult.Ok(L.T("SSH root girişi ayarı önceki hâline döndü."))
                            : UndoResult.Fail(L.T($"Ayar yazıldı ama ssh yeniden yüklenemedi: {r.ErrorSummary}"));
                    }
                case "screenlock-enable":
                    // The saved text is exactly what gsettings get printed, e.g. "uint32 600",
                    // which gsettings set accepts back unchanged.
                    if (d.Text is not null)
                        return await GsettingsSetAsync(
                            "org.gnome.desktop.screensaver", "lock-enabled", d.Text,
                            L.T("Ekran kilidi önceki ayarına döndü."), ct).ConfigureAwait(false);
                    // A missing saved value falls through to the shared "cannot be undone" result.
                    break;
                case "idle-delay":
                    if (d.Text is not null)
                        return await GsettingsSetAsync(
                            "org.gnome.desktop.session", "idle-delay", d.Text,
                            L.T("Ekran kilidi süresi önceki ayarına döndü."), ct).ConfigureAwait(false);
                    break;
                case "home-perms":
                    if (d.Mode is { } homeMode)
                    {
                        // The saved int is the raw UnixFileMode value from TryMode, so casting it
                        // back restores the exact bits.
                        File.SetUnixFileMode(_s.Paths.Home, (UnixFileMode)homeMode);
                        return UndoResult.Ok(L.T("Ev dizini izinleri önceki hâline döndü."));
                    }
                    break;
                case "ssh-perms":
                    if (d.Modes is not null)
                    {
                        // Paths deleted since the fix are skipped, and the undo still reports
                        // success for the rest.
                        foreach (var (path, mode) in d.Modes)
                            if (File.Exists(path) || Directory.Exists(path))
                                File.SetUnixFileMode(path, (UnixFileMode)mode);
                        return UndoResult.Ok(L.T("SSH izinleri önceki hâline döndü."));
                    }
                    break;
            }
            return UndoResult.Fail(L.T("Bu onarım geri alınamıyor."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UndoResult.Fail(ex.Message);
        }
    }

    /// <summary>Onarım kimliğinin kullanıcıya gösterilen başlığı.</summary>
    public static string FixTitle(string fixId) => fixId switch
    {
        "ufw-enable" => L.T("Güvenlik duvarı (ufw) açıldı"),
        "ufw-install" => L.T("Güvenlik duvarı (ufw) kuruldu ve açıldı"),
        "unattended-enable" => L.T("Otomatik güvenlik güncellemeleri açıldı"),
        "sec-updates-install" => L.T("Bekleyen güvenlik güncellemeleri kuruldu"),
        "screenlock-enable" => L.T("Ekran kilidi açıldı"),
        "idle-delay" => L.T("Ekran kilidi süresi 5 dakikaya indirildi"),
        "home-perms" => L.T("Ev dizini izinleri sıkılaştırıldı"),
        "ssh-perms" => L.T("SSH anahtar izinleri sıkılaştırıldı"),
        "ssh-root-disable" => L.T("SSH'de root girişi kapatıldı"),
        _ => L.T("Güvenlik ayarı onarıldı")
    };

    private async Task<string?> GsettingsGetAsync(string schema, string key, CancellationToken ct)
    {
        // Without gsettings there is nothing to capture, so undo for the screen lock fixes will
        // report that it cannot undo.
        if (!CommandRunner.IsAvailable("gsettings")) return null;
        // GNOME-özel; KDE ~/.config kullanıyor.
        var r = await _s.Commands.RunAsync("gsettings", new[] { "get", schema, key }, ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // Empty output is treated as no value, so a failed or silent read never stores an empty
        // string to restore.
        return r.Success && r.StdOut.Trim().Length > 0 ? r.StdOut.Trim() : null;
    }

    private async Task<UndoResult> GsettingsSetAsync(string schema, string key, string value, string done, CancellationToken ct)
    {
        var r = await _s.Commands.RunAsync("gsettings", new[] { "set", schema, key, value }, ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        return r.Success ? UndoResult.Ok(done) : UndoResult.Fail(r.ErrorSummary);
    }

    private static int? TryMode(string path)
    {
        // Returns the mode bits as an int for the JSON record, or null when the path can't be
        // read.
        try { return (int)File.GetUnixFileMode(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Captures the .ssh directory mode and the mode of each flagged key before ssh-perms changes
    /// them. Paths whose mode can't be read are left out, so undo won't touch them.
    /// </summary>
    private Dictionary<string, int> SshModes(SecurityCheck check)
    {
        var modes = new Dictionary<string, int>(StringComparer.Ordinal);
        var sshDir = Path.Combine(_s.Paths.Home, ".ssh");
        if (TryMode(sshDir) is { } dirMode) modes[sshDir] = dirMode;
        foreach (var f in check.Items ?? Array.Empty<string>())
            if (TryMode(f) is { } fileMode) modes[f] = fileMode;
        return modes;
    }
}
