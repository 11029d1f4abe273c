/*
 * Runs the security audit and applies its fixes with undo support. ScanCoreAsync first reads a
 * SecurityProbe from the registry and from netsh, manage-bde and PowerShell output. It then reads
 * a HijackProbe from the hosts file, proxy settings, browser policies and preferences, and root
 * certificates, passes both to SecurityRules and HijackRules, and turns the results into findings.
 * FixOneAsync dispatches on the finding's payload: security fixes either write registry values
 * through a RegistryEditor or run one elevated command, and hijack fixes edit the hosts file or
 * proxy settings. CaptureBeforeAsync must run before a fix to record the prior state; UndoAsync
 * later reads that record back and restores values or runs the reverse command.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Security;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Güvenlik denetimi: Defender, güvenlik duvarı, UAC, SmartScreen, BitLocker, Secure Boot,
/// sertleştirme ayarları, Windows sürüm desteği (<see cref="SecurityRules"/>) ve ağ / tarayıcı
/// ele geçirme izleri (<see cref="HijackRules"/>). Okumalar kayıt defteri, netsh, manage-bde ve
/// PowerShell'den; onarımlar geri alma kaydıyla yapılır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SecurityModule : CareModuleBase, IReversibleModule
{
    /// <summary>
    /// This key doubles as the module's Id.
    /// </summary>
    public const string ModuleKey = "security";

    /// <summary>
    /// InternetSettings is read under the current user for the proxy values. WinHttpKey is its
    /// Connections subkey, read under the local machine for WinHttpSettings.
    /// </summary>
    const string InternetSettings = WindowsRegistryKeys.CurrentVersion + @"\Internet Settings";
    const string WinHttpKey = InternetSettings + @"\Connections";

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    private readonly RegistryEditor _editor;

    public SecurityModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        // All registry writes and deletes for fixes and undo go through this editor. It can raise
        // privileges through the privileged runner and is given a backup directory derived from
        // the app paths.
        _editor = new RegistryEditor(registry, services.Privileged, RegistryBackup.DefaultDirectory(services.Paths));
    }

    public override string Id => ModuleKey;
    public override string Name => L.T("Güvenlik Denetimi");
    public override string Description => L.T("Antivirüs, güvenlik duvarı, UAC, SmartScreen, disk şifreleme, Secure Boot, " +
        "Windows sürüm desteği ile hosts dosyası, vekil sunucu, tarayıcı ilkeleri ve kök sertifikaları denetler.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string FixVerb => L.T("Onar");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Nearly all the scan time goes to the probe read, which is why progress jumps from 0.1 to
        // 0.7 around it.
        progress?.Report(new ScanProgress(L.T("Windows güvenlik ayarları"), 0.1));
        var probe = await ReadProbeAsync(warnings, ct).ConfigureAwait(false);
        progress?.Report(new ScanProgress(L.T("hosts, vekil sunucu ve tarayıcılar"), 0.7));
        var hijack = ReadHijackProbe();
        var findings = SecurityRules.Evaluate(probe).Select(c => c.ToFinding(Id)).ToList();
        findings.AddRange(HijackRules.Evaluate(hijack).Select(i => i.ToFinding(Id)));
        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        return findings;
    }

    // ---------- Reading ----------

    private int? Dword(string key, string name) => _registry.GetInt32(RegistryRoot.LocalMachine, key, name);

    private async Task<string> PowerShellAsync(string script, CancellationToken ct)
        => (await PowerShellRunner.RunAsync(_services.Commands, script, ct, TimeSpan.FromSeconds(90)).ConfigureAwait(false)).StdOut;

    private async Task<SecurityProbe> ReadProbeAsync(List<string> warnings, CancellationToken ct)
    {
        // A missing or non-numeric CurrentBuild gives null. null < 22000 is false, so an unknown
        // build gets the same extras script as a high build.
        var build = int.TryParse(_registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.WindowsNtCurrentVersion, "CurrentBuild"),
            out var b) ? b : (int?)null;
        // Defender state comes from PowerShell JSON. A null parse adds a warning below instead of
        // stopping the scan.
        var defender = DefenderStatusParser.Parse(await PowerShellAsync(
            "Get-MpComputerStatus | Select-Object AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureLastUpdated," +
            "QuickScanEndTime,IsTamperProtected | ConvertTo-Json -Compress", ct).ConfigureAwait(false));
        var antivirus = SecurityCenterAntivirusParser.Parse(await PowerShellAsync(
            "ConvertTo-Json -Compress -InputObject @(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | " +
            "Select-Object displayName,productState)", ct).ConfigureAwait(false));
        // netsh and manage-bde run through the ordinary command runner, not the elevated one. A
        // failed manage-bde run turns into BitLockerState.Unknown.
        var netsh = await _services.Commands.RunAsync("netsh", ["advfirewall", "show", "allprofiles", "state"], ct).ConfigureAwait(false);
        var atRisk = await AtRiskPortsAsync(ct).ConfigureAwait(false);
        // The trailing backslash is trimmed from the drive, so "C:\" is passed as "C:".
        var bitlocker = await _services.Commands.RunAsync("manage-bde", ["-status", _folders.SystemDrive.TrimEnd('\\')], ct).ConfigureAwait(false);
        var extras = SecurityExtrasParser.Parse(await PowerShellAsync(SecurityScripts.ExtrasOneLine(build is < 22000), ct).ConfigureAwait(false));
        if (defender is null) warnings.Add(L.T("Microsoft Defender durumu okunamadı (Get-MpComputerStatus)."));

        // This feeds the UpgradeProbe flag, which is true only when the value is 2 and null when
        // the value is missing.
        var firmware = Dword(WindowsRegistryKeys.Control, "PEFirmwareType");
        var cpu = _registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.CentralProcessor0, "ProcessorNameString");
        long? disk = null;
        // The disk size stays null if the drive cannot be queried.
        try { disk = new DriveInfo(_folders.SystemDrive).TotalSize; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        var wuStart = Dword(WindowsRegistryKeys.Services + @"\wuauserv", "Start");
        // SMB1 counts as off when its service key is missing. When the key exists, any Start other
        // than 4 (disabled) counts as on, a missing Start included.
        var smb1Key = WindowsRegistryKeys.Services + @"\mrxsmb10";

        // RemoteDesktopEnabled inverts fDenyTSConnections: 0 gives true, any other value gives
        // false, and a missing value gives null. SecureBootEnabled is true only for 1. An
        // unreadable antivirus list becomes ["unknown"]. RebootPending is true if either
        // pending-reboot key exists.
        return new SecurityProbe
        {
            Defender = defender!,
            OtherAntivirus = antivirus ?? ["unknown"],
            Firewall = NetshFirewallParser.Parse(netsh.StdOut)!,
            FirewallAtRiskPorts = atRisk,
            Uac = new UacState(Dword(WindowsRegistryKeys.PoliciesSystem, "EnableLUA"),
                Dword(WindowsRegistryKeys.PoliciesSystem, "ConsentPromptBehaviorAdmin")),
            SmartScreen = _registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.Explorer, "SmartScreenEnabled") ?? "",
            RemoteDesktopEnabled = Dword(WindowsRegistryKeys.TerminalServer, "fDenyTSConnections") is { } deny ? deny == 0 : null,
            AutoLogon = new AutoLogonState(_registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.Winlogon, "AutoAdminLogon"),
                _registry.ValueExists(RegistryRoot.LocalMachine, WindowsRegistryKeys.Winlogon, "DefaultPassword")),
            BitLocker = bitlocker.Success ? BitLockerStatusParser.Parse(bitlocker.StdOut) : BitLockerState.Unknown,
            SecureBootEnabled = Dword(WindowsRegistryKeys.SecureBootState, "UEFISecureBootEnabled") is { } sb ? sb == 1 : null,
            Smb1Enabled = _registry.KeyExists(RegistryRoot.LocalMachine, smb1Key) ? Dword(smb1Key, "Start") != 4 : false,
            WindowsUpdateStart = wuStart is null ? null : ServiceRules.StartFromRegistry(wuStart),
            Build = build,
            Ubr = Dword(WindowsRegistryKeys.WindowsNtCurrentVersion, "UBR"),
            ProductName = _registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.WindowsNtCurrentVersion, "ProductName"),
            EditionId = _registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.WindowsNtCurrentVersion, "EditionID"),
            RebootPending = _registry.KeyExists(RegistryRoot.LocalMachine, WindowsRegistryKeys.CbsRebootPending)
                            || _registry.KeyExists(RegistryRoot.LocalMachine, WindowsRegistryKeys.WindowsUpdateRebootRequired),
            Extras = extras!,
            TamperProtected = defender?.TamperProtected,
            HvciEnabled = Dword(WindowsRegistryKeys.MemoryIntegrity, "Enabled"),
            LsaRunAsPpl = Dword(WindowsRegistryKeys.Lsa, "RunAsPPL"),
            VulnerableDriverBlocklist = Dword(WindowsRegistryKeys.CodeIntegrityConfig, "VulnerableDriverBlocklistEnable"),
            SmartAppControl = Dword(WindowsRegistryKeys.CodeIntegrityPolicy, "VerifiedAndReputablePolicyState"),
            SecureBootCa2023Status = _registry.GetString(RegistryRoot.LocalMachine, WindowsRegistryKeys.SecureBootServicing, "UEFICA2023Status"),
            Upgrade = new UpgradeProbe(extras?.TpmPresent, extras?.TpmSpecVersion, firmware is null ? null : firmware == 2,
                extras?.MemoryBytes, disk, cpu),
        };
    }

    /// <summary>Ports something listens on from outside this computer that no enabled inbound rule allows.</summary>
    private async Task<IReadOnlyList<int>> AtRiskPortsAsync(CancellationToken ct)
    {
        var listening = ListeningPortsParser.Parse(await PowerShellAsync(
            "ConvertTo-Json -Compress -InputObject @(Get-NetTCPConnection -State Listen | " +
            "Where-Object { $_.LocalAddress -notin '127.0.0.1','::1' } | Select-Object LocalPort)", ct).ConfigureAwait(false));
        // Only enabled inbound allow rules count. FirewallPortSpec.AtRisk keeps the listening
        // ports that none of their port filters covers.
        var allowed = AllowedFirewallPortsParser.Parse(await PowerShellAsync(
            "ConvertTo-Json -Compress -InputObject @(Get-NetFirewallRule -Direction Inbound -Action Allow -Enabled True | " +
            "Get-NetFirewallPortFilter | Select-Object Protocol,LocalPort)", ct).ConfigureAwait(false));
        return FirewallPortSpec.AtRisk(listening, allowed);
    }

    private HijackProbe ReadHijackProbe()
    {
        var hosts = Path.Combine(_folders.SystemRoot, "System32", "drivers", "etc", "hosts");
        string? hostsText = null;
        // An unreadable hosts file leaves the text null instead of failing the scan.
        try { hostsText = File.ReadAllText(hosts); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var connection = ProxySettingsParser.Parse(
            _registry.GetValue(RegistryRoot.CurrentUser, InternetSettings + @"\Connections", "DefaultConnectionSettings") as byte[]);
        var userProxy = new UserProxySettings(
            _registry.GetInt32(RegistryRoot.CurrentUser, InternetSettings, "ProxyEnable") == 1,
            _registry.GetString(RegistryRoot.CurrentUser, InternetSettings, "ProxyServer"),
            _registry.GetString(RegistryRoot.CurrentUser, InternetSettings, "AutoConfigURL"), connection);
        // A missing or unparsable WinHTTP blob is treated below as a direct connection with no
        // proxy.
        var winHttpBlob = _registry.GetValue(RegistryRoot.LocalMachine, WinHttpKey, "WinHttpSettings") as byte[];

        // ProxyByPolicy requires both the policy key and ProxySettingsPerUser equal to 0.
        // IsManaged is true whenever the Tcpip Domain value is non-empty.
        return new HijackProbe
        {
            HostsPath = hosts,
            HostsText = hostsText,
            UserProxy = userProxy,
            ProxyByPolicy = _registry.KeyExists(RegistryRoot.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings")
                            && _registry.GetInt32(RegistryRoot.LocalMachine,
                                @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxySettingsPerUser") == 0,
            WinHttp = ProxySettingsParser.Parse(winHttpBlob) ?? new ConnectionSettings(ConnectionSettings.FlagDirect, null, null, null),
            WinHttpRead = true,
            Policies = ReadPolicies(),
            BrowserPrefs = ReadBrowserPrefs(),
            RootCertificates = ReadRootCertificates(),
            IsManaged = _registry.GetString(RegistryRoot.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Domain")
                is { Length: > 0 },
        };
    }

    /// <summary>
    /// The Firefox flag is passed through to each BrowserPolicyValue.
    /// </summary>
    private static readonly (string Browser, string Key, bool Firefox)[] PolicyRoots =
    [
        ("Google Chrome", @"SOFTWARE\Policies\Google\Chrome", false),
        ("Microsoft Edge", @"SOFTWARE\Policies\Microsoft\Edge", false),
        ("Brave", @"SOFTWARE\Policies\BraveSoftware\Brave", false),
        ("Mozilla Firefox", @"SOFTWARE\Policies\Mozilla\Firefox", true),
    ];

    private List<BrowserPolicyValue> ReadPolicies()
    {
        var list = new List<BrowserPolicyValue>();
        // Records every value under a policy key and recurses into its subkeys. The browser's root
        // is depth 0, so values are read at most three levels below it: Chrome\A\B\C is read, and
        // C's own subkeys are not.
        void Walk(string browser, RegistryRoot root, string browserKey, string key, bool firefox, int depth)
        {
            foreach (var name in _registry.GetValueNames(root, key))
                list.Add(new BrowserPolicyValue(browser, root, browserKey, key, name,
                    HijackRules.ValueText(_registry.GetValue(root, key, name)), firefox));
            if (depth < 3)
                foreach (var sub in _registry.GetSubKeyNames(root, key)) Walk(browser, root, browserKey, key + "\\" + sub, firefox, depth + 1);
        }
        // Machine policies are walked before user policies, and a browser is walked only in hives
        // where its policy key exists.
        foreach (var root in new[] { RegistryRoot.LocalMachine, RegistryRoot.CurrentUser })
            foreach (var (browser, key, firefox) in PolicyRoots)
                if (_registry.KeyExists(root, key)) Walk(browser, root, key, key, firefox, 0);
        return list;
    }

    private List<BrowserStartupPrefs> ReadBrowserPrefs()
    {
        // A missing file or a read error both give null, which the parsers receive as "no file".
        static string? Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
        var list = new List<BrowserStartupPrefs>();
        // Only these three Chromium browsers are read. Each profile passes both preference files,
        // and profiles for which the parser returns null are dropped.
        foreach (var browser in PrivacyCatalog.ChromiumBrowsers(_folders).Where(b => b.Name is "Google Chrome" or "Microsoft Edge" or "Brave"))
            foreach (var profile in PrivacyCatalog.ChromiumProfiles(browser.ProfileRoot))
                if (BrowserPrefsParser.Chromium(browser.Name, profile, Read(Path.Combine(browser.ProfileRoot, profile, "Preferences")),
                        Read(Path.Combine(browser.ProfileRoot, profile, "Secure Preferences"))) is { } prefs)
                    list.Add(prefs);
        // Each folder under Firefox's Profiles directory is one profile, named by the folder and
        // read from its prefs.js.
        var firefox = Path.Combine(_folders.RoamingAppData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefox))
            foreach (var dir in Directory.EnumerateDirectories(firefox))
                if (BrowserPrefsParser.Firefox(Path.GetFileName(dir), Read(Path.Combine(dir, "prefs.js"))) is { } prefs)
                    list.Add(prefs);
        return list;
    }

    /// <summary>Trusted roots in the registry stores (machine, policy, enterprise, user) with the time each was added.</summary>
    private List<RootCertificate> ReadRootCertificates()
    {
        var list = new List<RootCertificate>();
        // The four stores are the machine root, the machine policy root, the enterprise root and
        // the current user's root. Each certificate sits under a subkey named by its thumbprint.
        foreach (var (root, store, key) in new[]
                 {
                     (RegistryRoot.LocalMachine, "SystemCertificates", @"SOFTWARE\Microsoft\SystemCertificates\ROOT\Certificates"),
                     (RegistryRoot.LocalMachine, "GroupPolicy", @"SOFTWARE\Policies\Microsoft\SystemCertificates\Root\Certificates"),
                     (RegistryRoot.LocalMachine, "Enterprise", @"SOFTWARE\Microsoft\EnterpriseCertificates\Root\Certificates"),
                     (RegistryRoot.CurrentUser, "SystemCertificates", @"Software\Microsoft\SystemCertificates\Root\Certificates"),
                 })
        {
            foreach (var thumb in _registry.GetSubKeyNames(root, key))
            {
                // A missing Blob value, or one that CertificateBlob cannot unwrap, skips the
                // entry.
                var raw = CertificateBlob.ExtractCertificate(_registry.GetValue(root, key + "\\" + thumb, "Blob") as byte[]);
                if (raw is null) continue;
                try
                {
                    // The key's last-write time stands in for when the certificate was added. A
                    // certificate that fails to parse is skipped without a warning.
                    using var cert = X509CertificateLoader.LoadCertificate(raw);
                    list.Add(new RootCertificate(root == RegistryRoot.LocalMachine, store, thumb, cert.Subject, cert.Issuer,
                        cert.NotBefore, cert.NotAfter, RegistryKeyTime.LastWrite(root, key + "\\" + thumb)));
                }
                catch (System.Security.Cryptography.CryptographicException) { }
            }
        }
        return list;
    }

    // ---------- Fixing ----------

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Each branch returns null on success or an error text. A payload of any other type is
        // reported as not fixable.
        var error = finding.Payload switch
        {
            SecurityCheck c => await FixSecurityAsync(c, ct).ConfigureAwait(false),
            HijackItem h => await FixHijackAsync(h, ct).ConfigureAwait(false),
            _ => L.T("Bu bulgu onarılamaz."),
        };
        return error is null ? new FixOutcome(finding, true) : new FixOutcome(finding, false, 0, error);
    }

    /// <summary>
    /// This defaults to a DWORD under the local machine, so most Writes entries only give the key,
    /// name and value.
    /// </summary>
    private static RegistryAssignment Set(string key, string name, object value, RegistryValueType type = RegistryValueType.DWord)
        => new(RegistryRoot.LocalMachine, key, name, value, type);

    /// <summary>The registry values a fix writes (null for fixes that run a command instead).</summary>
    private static IReadOnlyList<RegistryAssignment>? Writes(SecurityFix fix) => fix switch
    {
        SecurityFix.UacOn => [Set(WindowsRegistryKeys.PoliciesSystem, "EnableLUA", 1)],
        SecurityFix.SmartScreenWarn => [Set(WindowsRegistryKeys.Explorer, "SmartScreenEnabled", "Warn", RegistryValueType.String)],
        SecurityFix.AutoLogonOff => [Set(WindowsRegistryKeys.Winlogon, "AutoAdminLogon", "0", RegistryValueType.String)],
        SecurityFix.MemoryIntegrityOn => [Set(WindowsRegistryKeys.MemoryIntegrity, "Enabled", 1)],
        SecurityFix.LsaProtectionOn => [Set(WindowsRegistryKeys.Lsa, "RunAsPPL", 1)],
        SecurityFix.DriverBlocklistOn => [Set(WindowsRegistryKeys.CodeIntegrityConfig, "VulnerableDriverBlocklistEnable", 1)],
        _ => null,
    };

    /// <summary>The elevated command a fix runs (null for registry fixes).</summary>
    private (string File, string[] Args)? Command(SecurityFix fix) => fix switch
    {
        SecurityFix.FirewallOn => ("netsh", ["advfirewall", "set", "allprofiles", "state", "on"]),
        SecurityFix.Smb1Off => ("dism", ["/Online", "/Disable-Feature", "/FeatureName:SMB1Protocol", "/NoRestart"]),
        SecurityFix.WindowsUpdateManual => ("sc.exe", ["config", "wuauserv", "start=", "demand"]),
        SecurityFix.RemoveStoredPassword => ("reg", ["delete", @"HKLM\" + WindowsRegistryKeys.Winlogon, "/v", "DefaultPassword", "/f"]),
        SecurityFix.UpdateDefenderSignatures => ("powershell.exe", ["-NoProfile", "-Command", "Update-MpSignature"]),
        SecurityFix.PuaOn => ("powershell.exe", ["-NoProfile", "-Command", "Set-MpPreference -PUAProtection Enabled"]),
        SecurityFix.ControlledFolderAccessOn
            => ("powershell.exe", ["-NoProfile", "-Command", "Set-MpPreference -EnableControlledFolderAccess Enabled"]),
        SecurityFix.AddRecoveryPassword => ("manage-bde", ["-protectors", "-add", _folders.SystemDrive.TrimEnd('\\'), "-RecoveryPassword"]),
        _ => null,
    };

    private async Task<string?> FixSecurityAsync(SecurityCheck c, CancellationToken ct)
    {
        // Registry fixes take precedence: a fix with a Writes entry never reaches the command
        // path.
        if (Writes(c.Fix) is { } writes) return await _editor.SetValuesAsync(writes, ct).ConfigureAwait(false);
        // A fix with neither registry writes nor a command cannot be applied and returns an error
        // text.
        if (Command(c.Fix) is not var (file, args)) return L.T("Bu bulgu onarılamaz.");
        if (c.Fix == SecurityFix.FirewallOn && await AtRiskPortsAsync(ct).ConfigureAwait(false) is { Count: > 0 } ports)
        {
            // Services listening now keep their local-network access: one allow rule per port is
            // added first, and the firewall is only switched on when every rule went in ("&&").
            var steps = ports.Select(port => $"netsh advfirewall firewall add rule name=\"Vallevan - {RemoteAccessPorts.DisplayName(port)}\" " +
                    $"dir=in action=allow protocol=TCP localport={port} remoteip=localsubnet")
                .Append("netsh advfirewall set allprofiles state on");
            (file, args) = ("cmd.exe", ["/c", string.Join(" && ", steps)]);
        }
        // The elevated command gets up to five minutes.
        var r = await _services.Privileged.RunAsync(file, args, ct, TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        // A cancelled elevation prompt gets its own message. Any other failure is reported with
        // the command's file name and its error summary.
        return r.Success ? null
            : r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled ? L.T("Yetki yükseltme iptal edildi.")
            : $"{file}: {r.ErrorSummary}";
    }

    private async Task<string?> FixHijackAsync(HijackItem item, CancellationToken ct)
    {
        switch (item.Fix)
        {
            // The hosts file is read again at fix time. RemoveLine returns null when the line at
            // the scanned index no longer matches the scanned text, and the fix then asks for a
            // rescan.
            case HijackFix.RemoveHostsLine when item.Data is HostsLineRef line && item.Path is { } hosts:
            {
                string text;
                try { text = File.ReadAllText(hosts); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
                if (HostsFileParser.RemoveLine(text, line.Index, line.Raw) is not { } updated)
                    return L.T("hosts dosyası taramadan sonra değişmiş; yeniden tarayın.");
                return await WriteHostsAsync(hosts, updated, ct).ConfigureAwait(false);
            }
            case HijackFix.DisableProxy:
            {
                var blob = _registry.GetValue(RegistryRoot.CurrentUser, InternetSettings + @"\Connections", "DefaultConnectionSettings") as byte[];
                var writes = new List<RegistryAssignment>
                {
                    new(RegistryRoot.CurrentUser, InternetSettings, "ProxyEnable", 0, RegistryValueType.DWord)
                };
                // The connection blob is rewritten only when the parser can produce a proxy-free
                // copy; otherwise only ProxyEnable is set to 0.
                if (ProxySettingsParser.WithoutProxy(blob) is { } cleared)
                    writes.Add(new(RegistryRoot.CurrentUser, InternetSettings + @"\Connections", "DefaultConnectionSettings", cleared,
                        RegistryValueType.Binary));
                var error = await _editor.SetValuesAsync(writes, ct).ConfigureAwait(false);
                // AutoConfigURL is deleted directly through the registry, not through the editor,
                // and only after the editor's writes succeed.
                if (error is null && _registry.ValueExists(RegistryRoot.CurrentUser, InternetSettings, "AutoConfigURL"))
                    _registry.DeleteValue(RegistryRoot.CurrentUser, InternetSettings, "AutoConfigURL");
                return error;
            }
            case HijackFix.ResetWinHttpProxy:
            {
                // This resets the machine-wide WinHTTP proxy. It runs elevated without an explicit
                // timeout.
                var r = await _services.Privileged.RunAsync("netsh", ["winhttp", "reset", "proxy"], ct).ConfigureAwait(false);
                return r.Success ? null : $"netsh winhttp: {r.ErrorSummary}";
            }
            default:
                return L.T("Bu bulgu onarılamaz.");
        }
    }

    /// <summary>The hosts file needs administrator rights: the new text goes to a temp file copied over it elevated.</summary>
    private async Task<string?> WriteHostsAsync(string hosts, string text, CancellationToken ct)
    {
        // The temp file name is fixed, so the file is overwritten on each call. It is deleted in
        // the finally block whether or not the copy succeeds.
        var temp = Path.Combine(Path.GetTempPath(), "vallevan-hosts.txt");
        await File.WriteAllTextAsync(temp, text, ct).ConfigureAwait(false);
        try
        {
            // copy /y overwrites the hosts file without prompting.
            var r = await _services.Privileged.RunAsync("cmd.exe", ["/c", "copy", "/y", temp, hosts], ct).ConfigureAwait(false);
            return r.Success ? null
                : r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled ? L.T("Yetki yükseltme iptal edildi.")
                : $"hosts: {r.ErrorSummary}";
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// A security check offers one "open" action only when it has an OpenTarget. Hijack items map
    /// their own action list, and every other payload has no actions.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        SecurityCheck { OpenTarget: { } target } c => [new FindingAction("open", c.OpenLabel ?? L.T("Ayarları aç")) { TargetPath = target }],
        HijackItem h => h.ActionList.Select(a => new FindingAction(a.Id, a.Label, false, a.RequiresElevation) { TargetPath = a.OpenTarget }).ToList(),
        _ => [],
    };

    /// <summary>
    /// Every action opens its TargetPath through the shell, whatever its id. Only an action without
    /// a target fails.
    /// </summary>
    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
        => Task.FromResult(action.TargetPath is { } target ? ShellLauncher.Open(target) : ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));

    // ---------- Undo ----------

    public async Task<JsonElement?> CaptureBeforeAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        switch (finding.Payload)
        {
            // For registry fixes, the current values are captured at exactly the locations Writes
            // will set, so undo can put them back or delete them.
            case SecurityCheck c when Writes(c.Fix) is { } writes:
                return JournalJson.ToElement(new WindowsSecurityUndo(c.Fix,
                    [.. UndoRules.Capture(_registry, writes.Select(w => new RegistryValueRef(w.Root, w.Key, w.Name))).Values]));
            // Records which firewall profiles are off right now. If the netsh output cannot be
            // parsed, no list is stored, and undo later has nothing to run.
            case SecurityCheck { Fix: SecurityFix.FirewallOn } c:
                var off = NetshFirewallParser.Parse((await _services.Commands.RunAsync(
                    "netsh", ["advfirewall", "show", "allprofiles", "state"], ct).ConfigureAwait(false)).StdOut);
                return JournalJson.ToElement(new WindowsSecurityUndo(c.Fix, OffProfiles: off is null ? null : ProfileNames(off)));
            // Only a Start of 2 is recorded, as "auto". Any other value leaves the field null, and
            // undo then reports that there is no prior state.
            case SecurityCheck { Fix: SecurityFix.WindowsUpdateManual } c:
                return JournalJson.ToElement(new WindowsSecurityUndo(c.Fix,
                    WindowsUpdateStart: Dword(WindowsRegistryKeys.Services + @"\wuauserv", "Start") is 2 ? "auto" : null));
            case HijackItem { Fix: HijackFix.RemoveHostsLine, Data: HostsLineRef line } h:
                return JournalJson.ToElement(new HijackUndo(h.Fix, HostsIndex: line.Index, HostsLine: line.Raw));
            // AutoConfigURL is captured along with the other values because the fix deletes it.
            case HijackItem { Fix: HijackFix.DisableProxy } h:
                return JournalJson.ToElement(new HijackUndo(h.Fix, UndoRules.Capture(_registry,
                [
                    new(RegistryRoot.CurrentUser, InternetSettings, "ProxyEnable"),
                    new(RegistryRoot.CurrentUser, InternetSettings, "AutoConfigURL"),
                    new(RegistryRoot.CurrentUser, InternetSettings + @"\Connections", "DefaultConnectionSettings"),
                ])));
            case HijackItem { Fix: HijackFix.ResetWinHttpProxy } h:
                return JournalJson.ToElement(new HijackUndo(h.Fix,
                    UndoRules.Capture(_registry, [new(RegistryRoot.LocalMachine, WinHttpKey, "WinHttpSettings")])));
            // Other payloads and fixes record nothing, and DescribeUndo then reports the change as
            // not reversible.
            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps the profiles whose state is false; unknown (null) states are left out. Domain on,
    /// Private off and Public unknown give ["privateprofile"].
    /// </summary>
    private static List<string> ProfileNames(FirewallProfiles p)
        => new[] { ("domainprofile", p.Domain), ("privateprofile", p.Private), ("publicprofile", p.Public) }
            .Where(x => x.Item2 == false).Select(x => x.Item1).ToList();

    /// <summary>
    /// A change can be undone only when it succeeded and a prior state was captured. Undoing a
    /// security check restores a weaker setting, hence LowersProtection.
    /// </summary>
    public UndoInfo DescribeUndo(AppliedChange change)
        => change.Success && change.Before is { } before
            ? new UndoInfo { Reversible = true, Payload = before, Kind = ChangeKind.Setting, Title = change.Finding.Title,
                LowersProtection = change.Finding.Payload is SecurityCheck }
            : UndoInfo.NotReversible(L.T("Önceki durum kaydedilmedi."), change.Finding.Title, ChangeKind.Setting);

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        // The record is tried as a hijack record first. A Fix of None means it is not one, so it
        // is read as a security record below. A hijack record with neither a hosts line nor
        // registry values also falls through to that read.
        if (entry.UndoAs<HijackUndo>() is { Fix: not HijackFix.None } hijack)
        {
            if (hijack.Fix == HijackFix.RemoveHostsLine && hijack.HostsLine is { } raw)
            {
                var hosts = Path.Combine(_folders.SystemRoot, "System32", "drivers", "etc", "hosts");
                // The saved raw line is reinserted at its saved index in the current hosts text,
                // and the result is written back elevated.
                var error = await WriteHostsAsync(hosts, HostsFileParser.InsertLine(File.ReadAllText(hosts), hijack.HostsIndex, raw), ct)
                    .ConfigureAwait(false);
                return error is null ? UndoResult.Ok(L.T("hosts satırı geri yazıldı.")) : UndoResult.Fail(error);
            }
            if (hijack.Registry is { } reg) return await RestoreAsync(reg, ct).ConfigureAwait(false);
        }
        if (entry.UndoAs<WindowsSecurityUndo>() is not { } undo) return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        // Captured registry values take priority over any command-based undo.
        if (undo.Values is { Count: > 0 } values) return await RestoreAsync(new RegistryUndo(values), ct).ConfigureAwait(false);
        (string, string[])? command = undo switch
        {
            { Fix: SecurityFix.FirewallOn, OffProfiles: { Count: > 0 } profiles } =>
                ("cmd.exe", ["/c", string.Join(" & ", profiles.Select(p => $"netsh advfirewall set {p} state off"))]),
            { Fix: SecurityFix.WindowsUpdateManual, WindowsUpdateStart: { } start } => ("sc.exe", ["config", "wuauserv", "start=", start]),
            _ => null,
        };
        // With no captured values and no command to run, there is no earlier state to return to.
        if (command is not var (file, args)) return UndoResult.Fail(L.T("Bu değişikliğin geri alınacak bir önceki hâli yok."));
        var r = await _services.Privileged.RunAsync(file, args, ct).ConfigureAwait(false);
        return r.Success ? UndoResult.Ok(L.T("Önceki ayar geri getirildi.")) : UndoResult.Fail(r.ErrorSummary);
    }

    private async Task<UndoResult> RestoreAsync(RegistryUndo undo, CancellationToken ct)
    {
        // UndoRules.Operations separates the values to write back from the values that did not
        // exist before the fix, which are deleted.
        var (restore, delete) = UndoRules.Operations(undo);
        // Writes run before deletes, and the first failure stops the restore. A failed delete
        // reports only its first error.
        if (restore.Count > 0 && await _editor.SetValuesAsync(restore, ct).ConfigureAwait(false) is { } error) return UndoResult.Fail(error);
        if (delete.Count > 0 && await _editor.DeleteAsync(delete, ct).ConfigureAwait(false) is { Success: false } outcome)
            return UndoResult.Fail(outcome.Errors[0]);
        return UndoResult.Ok(L.T("Önceki ayar geri getirildi."));
    }
}
