/*
 * Drives each module's rule layer with hand-built probe records or an in-memory registry and
 * checks the findings, fixes, severities and commands it produces, without touching the real
 * system. The Files helper answers both the file and the directory question from one
 * case-insensitive list, so a listed path counts as present either way. Each test builds its own
 * inputs, so the tests share no state and need no order.
 */
using Vallevan.Core.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;
using Vallevan.Windows.UpdateRemoval;
using Xunit;

namespace Vallevan.Tests.Windows;

// The Windows rules on probe records: one test per module's rules.
public class WindowsRuleTests
{
    /// <summary>
    /// Both existence delegates use the same list, so a path passes whether it is probed as a file
    /// or as a directory.
    /// </summary>
    private static FileProbe Files(params string[] existing) => new(
        p => existing.Contains(p, StringComparer.OrdinalIgnoreCase), p => existing.Contains(p, StringComparer.OrdinalIgnoreCase), s => s, _ => "");

    [Fact]
    public void Security_FlagsOffFirewallAndUac_WithFixes()
    {
        // The private firewall profile is off and UacState(0, 5) is expected to fail the uac
        // check. The default Extras and Upgrade records fill the remaining parts of the probe.
        var checks = SecurityRules.Evaluate(new SecurityProbe
        {
            Defender = new DefenderStatus(true, true, DateTimeOffset.Now, DateTimeOffset.Now),
            OtherAntivirus = [],
            Firewall = new FirewallProfiles(true, false, true),
            Uac = new UacState(0, 5),
            Extras = new SecurityExtras(),
            Upgrade = new UpgradeProbe(),
        });
        var fw = Assert.Single(checks, c => c.Id == "firewall");
        // The firewall check fails at Medium severity and offers the FirewallOn fix.
        Assert.Equal((SecurityFix.FirewallOn, Severity.Medium, false), (fw.Fix, fw.Severity, fw.Passed));
        var uac = Assert.Single(checks, c => c.Id == "uac");
        Assert.Equal(SecurityFix.UacOn, uac.Fix);
        // The UAC finding needs elevation, and its detail carries the Turkish restart phrase.
        Assert.True(uac.ToFinding("security").RequiresElevation);
        Assert.Contains("yeniden başlatma", uac.ToFinding("security").Detail);
    }

    [Fact]
    public void Hijack_HostsBlockingSecuritySites_AndPublicProxy_AreFlaggedWithFixes()
    {
        // The probe has a hosts line that redirects a security domain, an enabled user proxy and a
        // browser profile whose search engine points at an unknown site.
        var items = HijackRules.Evaluate(new HijackProbe
        {
            HostsText = "127.0.0.1 localhost\n0.0.0.0 wdcp.microsoft.com\n",
            UserProxy = new UserProxySettings(true, "203.0.113.9:3128", null, null),
            BrowserPrefs = [new("Google Chrome", "Default", "Search Deals", "https://search-deals.example/q={searchTerms}", null, [])],
        });
        // Severity is compared with ">", which relies on the enum order and only requires the
        // hosts finding to rank above Info.
        var hosts = Assert.Single(items, i => i.Fix == HijackFix.RemoveHostsLine);
        Assert.True(hosts.Severity > Severity.Info);
        var proxy = Assert.Single(items, i => i.Id == "proxy:user");
        Assert.Equal((HijackFix.DisableProxy, Severity.Medium), (proxy.Fix, proxy.Severity));
        Assert.Contains(items, i => i.Id.EndsWith(":search") && i.Severity == Severity.Medium);
        // The probe sets no policy data, yet a "policies" item is still reported in the OK group.
        Assert.Contains(items, i => i.Id == "policies" && i.Group == HijackRules.GroupOk);
    }

    [Fact]
    public void Windows11Readiness_SeparatesBlockersFromUnknowns()
    {
        // A default probe with every field unknown is expected not to allow the upgrade.
        Assert.False(Windows11Readiness.Evaluate(new UpgradeProbe()).CanUpgrade);
        // 2L << 30 is 2,147,483,648 bytes (2 GiB) of memory and 256L << 30 is 256 GiB of disk,
        // together with legacy firmware; at least one blocker is expected.
        var old = Windows11Readiness.Evaluate(new UpgradeProbe(TpmPresent: true, TpmSpecVersion: "1.2, 2, 3", Uefi: false,
            MemoryBytes: 2L << 30, SystemDiskBytes: 256L << 30, CpuName: "Intel(R) Core(TM) i7-4770 CPU @ 3.40GHz"));
        Assert.NotEmpty(old.Blockers);
    }

    [Fact]
    public void Undo_CapturesValuesAndRestoresOrDeletesThem()
    {
        // Set returns the registry, so the values can be chained; "List" holds a string array.
        var reg = new MemoryRegistry().Set(RegistryRoot.CurrentUser, @"Software\A", "On", 1)
            .Set(RegistryRoot.CurrentUser, @"Software\A", "List", new[] { "x", "y" });
        // The third value, "New", does not exist in the registry at capture time.
        var undo = UndoRules.Capture(reg, [new(RegistryRoot.CurrentUser, @"Software\A", "On"),
            new(RegistryRoot.CurrentUser, @"Software\A", "List"), new(RegistryRoot.CurrentUser, @"Software\A", "New")]);
        var json = System.Text.Json.JsonSerializer.Serialize(undo);
        // Round-tripping through System.Text.Json checks that the captured values and their types
        // survive serialization.
        var (restore, delete) = UndoRules.Operations(System.Text.Json.JsonSerializer.Deserialize<RegistryUndo>(json)!);
        // The restored values come back as the int 1 and the string array, and the first one keeps
        // its DWord type.
        Assert.Equal([(object)1, new[] { "x", "y" }], restore.Select(a => a.Value));
        Assert.Equal(RegistryValueType.DWord, restore[0].Type);
        // A value that was absent at capture time becomes a delete operation.
        Assert.Equal("New", Assert.Single(delete).ValueName);

        // Disabling a running automatic service with the last flag true is undone by one config
        // command that sets start= delayed-auto.
        Assert.Equal([["config", "Spooler", "start=", "delayed-auto"]],
            UndoRules.ServiceCommands("Spooler", "disable", ServiceState.Running, ServiceStart.Automatic, true));
        // Stopping an already stopped service leaves nothing to undo.
        Assert.Empty(UndoRules.ServiceCommands("Spooler", "stop", ServiceState.Stopped, ServiceStart.Manual, false));
        // The volume entries carry the drive as "%3A"-encoded text; "C:" matches "(C%3A)", while
        // "C:\" against a D entry gives false.
        Assert.True(UndoRules.SystemProtectionOn([@"\\?\Volume{1}\:(C%3A)"], true, null, "C:"));
        Assert.False(UndoRules.SystemProtectionOn([@"\\?\Volume{1}\:(D%3A)"], true, null, @"C:\"));
        // A null list with false gives null (unknown), not false, and a non-null third argument
        // turns a matching entry into false.
        Assert.Null(UndoRules.SystemProtectionOn(null, false, null, "C:"));
        Assert.False(UndoRules.SystemProtectionOn([@"(C%3A)"], true, 1, "C:"));
    }

    [Fact]
    public void RegistryCleaner_OrphanRules_NeedAProvablyMissingPath()
    {
        var files = Files(@"C:\Apps\Kept\kept.exe", @"C:\Apps\Kept");
        // A quoted path that is absent counts as orphaned; an existing path and a bare file name
        // with no folder do not, since the file's absence cannot be shown.
        Assert.True(OrphanRules.IsRunEntryOrphan(@"""C:\Gone\app.exe"" /min", files));
        Assert.False(OrphanRules.IsRunEntryOrphan(@"C:\Apps\Kept\kept.exe", files));
        Assert.False(OrphanRules.IsRunEntryOrphan("app.exe", files));
        // A missing uninstaller is not enough while the install location still exists; only with a
        // null location does the entry count as orphaned.
        Assert.False(OrphanRules.IsUninstallEntryOrphan(@"C:\Gone\uninst.exe", @"C:\Apps\Kept", files));
        Assert.True(OrphanRules.IsUninstallEntryOrphan(@"C:\Gone\uninst.exe", null, files));
        // A bare font file name is checked against the fonts folder passed in.
        Assert.True(OrphanRules.IsFontOrphan("gone.ttf", @"C:\Windows\Fonts", files));
        // The ".FriendlyAppName" suffix is stripped to give the file path, and a resource-style
        // "@" entry yields null.
        Assert.Equal(@"C:\Gone\app.exe", OrphanRules.MuiCacheFilePath(@"C:\Gone\app.exe.FriendlyAppName"));
        Assert.Null(OrphanRules.MuiCacheFilePath("@shell32.dll,-1"));
    }

    [Fact]
    public void Startup_ScannerReadsRunKeysAndApprovedState()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var at = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var reg = new MemoryRegistry()
            .Set(RegistryRoot.CurrentUser, run, "Chat", @"""C:\Chat\chat.exe"" --tray")
            .Set(RegistryRoot.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "Chat",
                StartupApprovedCodec.Disabled(at))
            .Set(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "Setup", @"C:\s.exe");
        // Only ScanRegistry is exercised; the delegates, the startup folder and the last string
        // are inert here.
        var scanner = new StartupScanner(reg, _ => [], _ => null, @"C:\Startup", "");
        var entries = scanner.ScanRegistry().ToList();
        var chat = Assert.Single(entries, e => e.Name == "Chat");
        Assert.False(chat.Enabled);
        // The timestamp written by StartupApprovedCodec.Disabled is read back unchanged as
        // DisabledAt.
        Assert.Equal(at, chat.DisabledAt);
        // The target path is taken from inside the quotes, and the "--tray" argument is dropped.
        Assert.Equal(@"C:\Chat\chat.exe", chat.TargetPath);
        Assert.True(chat.CanToggle);
        var once = Assert.Single(entries, e => e.Name == "Setup");
        // The RunOnce entry under LocalMachine cannot be toggled and counts as machine-wide.
        Assert.False(once.CanToggle);
        Assert.True(once.IsMachineWide);
        Assert.True(StartupApprovedCodec.IsEnabled(StartupApprovedCodec.Enabled()));
        // Registry entries are keyed as "run:" plus their name.
        Assert.Equal("run:Chat", StartupWatchSources.FromEntry(chat, null).Key);
        // A service outside the Windows folder with values 2 and 0x10 is watched; a svchost
        // command under Windows with 0x20, or a start value of 3, is not.
        Assert.True(StartupWatchSources.IsWatchedService(2, 0x10, @"""C:\Program Files\Acme\svc.exe""", @"C:\Windows"));
        Assert.False(StartupWatchSources.IsWatchedService(2, 0x20, @"C:\Windows\system32\svchost.exe -k netsvcs", @"C:\Windows"));
        Assert.False(StartupWatchSources.IsWatchedService(3, 0x10, @"C:\Acme\svc.exe", @"C:\Windows"));
    }

    [Fact]
    public void UpdateRemoval_ExitCodes()
    {
        // JudgeWusa returns a pair; for 3010 the status is Removed and the second element is true.
        Assert.Equal((UpdateRemovalStatus.Removed, true), UpdateRemovalRules.JudgeWusa(3010));
        Assert.Equal(UpdateRemovalStatus.NotInstalled, UpdateRemovalRules.JudgeWusa(0x240007).Status);
        Assert.Equal(UpdateRemovalStatus.Cancelled, UpdateRemovalRules.JudgeDism(1223).Status);
        Assert.Equal(UpdateRemovalStatus.Permanent, UpdateRemovalRules.JudgeDism(unchecked((int)0x800F0825)).Status);
        Assert.Equal(UpdateRemovalStatus.Refused, UpdateRemovalRules.JudgeWusa(5).Status);
        // The KB prefix is dropped for the /kb: argument, and the removal runs quietly without
        // restarting.
        Assert.Equal(["/uninstall", "/kb:5034441", "/quiet", "/norestart"],
            UpdateRemovalRules.WusaArgs(new InstalledUpdate("KB5034441", null, null, null)));
    }

    [Fact]
    public void Preinstalled_MatchesOnlyRemovableCatalogApps_AndKeepsTheRemovalLog()
    {
        // Every package gets the same version and publisher suffix in its full name; only the name
        // and the framework flag vary.
        AppxPackage Pkg(string name, bool framework = false) =>
            new(name, name + "_1.0.0.0_x64__8wekyb3d8bbwe", "1.0.0.0", "", framework, false, "Store");
        var matches = PreinstalledAppCatalog.Select([Pkg("Microsoft.BingNews"), Pkg("king.com.CandyCrushSaga"),
            Pkg("Microsoft.WindowsCalculator"), Pkg("Microsoft.GetHelp", framework: true)]);
        // The calculator is not in the removable catalog and the framework package is excluded.
        // The default string order puts "king…" before "Microsoft…", so Reverse gives the listed
        // order.
        Assert.Equal(["Microsoft.BingNews", "king.com.CandyCrushSaga"], matches.Select(m => m.Package.Name).Order().Reverse());
        // The family name joins the package name with the publisher segment after the "__" in the
        // full name.
        Assert.Equal("Microsoft.BingNews_8wekyb3d8bbwe", matches.First(m => m.Package.Name == "Microsoft.BingNews").PackageFamilyName);

        var first = new RemovedApp("Microsoft.BingNews", "Haberler", "Microsoft.BingNews_8wekyb3d8bbwe", DateTimeOffset.Now.AddDays(-1));
        // Recording a second removal of the same package replaces the earlier entry, so one entry
        // survives the round trip.
        var log = PreinstalledAppCatalog.RecordRemoval([first], first with { RemovedAt = DateTimeOffset.Now }, []);
        var roundTrip = PreinstalledAppCatalog.DeserializeRemoved(PreinstalledAppCatalog.SerializeRemoved(log));
        Assert.Single(roundTrip);
        // Restorable leaves out apps already present in the installed list, and the lowercase name
        // still matches.
        Assert.Empty(PreinstalledAppCatalog.Restorable(roundTrip, ["microsoft.bingnews"]));
        // A single quote inside the name is doubled within a single-quoted literal in the script.
        Assert.Contains("'it''s'", PreinstalledAppCatalog.RemoveScript("it's"));
    }

    [Fact]
    public void Repair_StepsBecomeOneElevatedScript()
    {
        var steps = new[]
        {
            RepairStep.StopService("wuauserv"),
            RepairStep.RenameDirectory(@"C:\Windows\SoftwareDistribution", "SoftwareDistribution.eski"),
            RepairStep.SetDword(RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows Search", "SetupCompletedSuccessfully", 0),
            RepairStep.Launch("explorer.exe"),
        };
        // RenameTarget puts the new name in the parent of the renamed directory.
        Assert.Equal(@"C:\Windows\SoftwareDistribution.eski", steps[1].RenameTarget);
        Assert.Equal((RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows Search"), steps[2].RegistryTarget);
        var script = RepairScript.Build(steps, @"C:\t\out.txt");
        // The script opens with "/c" and a "(" group, and steps are chained with "&".
        Assert.Equal(["/c", "(", "net", "stop", "wuauserv", "/y", "&"], script.Take(7));
        Assert.Contains(@"HKLM\SOFTWARE\Microsoft\Windows Search", script);
        // Launch steps are left out of the elevated script, so a list with only Launch steps
        // yields an empty script.
        Assert.DoesNotContain("explorer.exe", script);
        // The group's output and its errors (2>&1) both go to the given file.
        Assert.Equal([")", ">", @"C:\t\out.txt", "2>&1"], script.TakeLast(4));
        Assert.Empty(RepairScript.Build([RepairStep.Launch("wsreset.exe")], "x"));
    }

    [Fact]
    public void Shortcuts_BrokenOnlyWhenTheTargetIsProvablyGone()
    {
        // Drive C is fixed and drive E is missing; only a.exe exists.
        var probe = ShortcutProbe.Fake(existing: [@"C:\Apps\a.exe"],
            drives: new Dictionary<char, DriveState> { ['C'] = DriveState.Fixed, ['E'] = DriveState.Missing });
        Assert.Equal(ShortcutVerdict.Ok, BrokenShortcutRules.JudgeTarget(@"C:\Apps\a.exe", probe).Verdict);
        // A missing file on a present fixed drive is Broken, while a path on a missing drive and a
        // web link are Skipped rather than called broken.
        Assert.Equal(ShortcutVerdict.Broken, BrokenShortcutRules.JudgeTarget(@"C:\Apps\gone.exe", probe).Verdict);
        Assert.Equal(ShortcutVerdict.Skipped, BrokenShortcutRules.JudgeTarget(@"E:\Games\g.exe", probe).Verdict);
        Assert.Equal(ShortcutVerdict.Skipped, BrokenShortcutRules.JudgeTarget("https://example.org", probe).Verdict);
    }

    [Fact]
    public void Updates_GroupRunningPinnedAndSkippedPackages()
    {
        var pkg = new WingetPackage("Editor", "Acme.Editor", "1.0", "2.0", "winget", false);
        var plain = UpdateRules.ForPackage(pkg);
        Assert.True(plain.CanFix);
        // Passing a running process moves the package into the running group.
        Assert.Equal(UpdateRules.GroupRunning,
            UpdateRules.ForPackage(pkg, new PackageContext(RunningAs: new PackageProcess("ed.exe", @"C:\Acme\ed.exe"))).Group);
        Assert.Equal(UpdateRules.GroupSkipped, UpdateRules.ForPackage(pkg, new PackageContext(VersionSkipped: true)).Group);
        // The package is matched to the program by name, and the program's publisher is copied
        // into the info.
        var info = RunningPackageRules.InfoFor(pkg, [new InstalledProgram(RegistryRoot.LocalMachine, "k", "k", "Editor", "1.0", "Acme Corp",
            null, 0, @"C:\Acme", null, null, false, null)]);
        Assert.Equal("Acme Corp", info.Publisher);
        Assert.NotNull(RunningPackageRules.FindRunning(pkg, info, [new PackageProcess("ed.exe", @"C:\Acme\ed.exe")]));
        // A process under C:\AcmeOther is not treated as inside C:\Acme, so matching needs a
        // folder boundary, not just a string prefix.
        Assert.Null(RunningPackageRules.FindRunning(pkg, info, [new PackageProcess("x.exe", @"C:\AcmeOther\x.exe")]));
        // The skip list matches the package Id case-insensitively, but the version must be equal.
        Assert.True(SkippedUpdates.IsSkipped([new SkippedUpdate("acme.editor", "2.0", DateTimeOffset.Now)], pkg.Id, "2.0"));
        Assert.False(SkippedUpdates.IsSkipped([new SkippedUpdate("acme.editor", "2.0", DateTimeOffset.Now)], pkg.Id, "2.1"));
    }

    [Fact]
    public void Drivers_ProblemDevicesAndMissingRuntimes()
    {
        var checks = DriverRules.Evaluate(new DriverProbe
        {
            ProblemDevices = [new PnpDevice("Wi-Fi", "Error", "Net", @"PCI\VEN_1")],
            Runtime = new RuntimeProbe(new VcRuntimeState(false, null), new VcRuntimeState(true, "14.38.33130.0"), []),
            WingetAvailable = true,
        });
        // Each problem device becomes a failed check titled with the device name.
        Assert.Contains(checks, c => c.Title == "Wi-Fi" && !c.Passed);
        // The missing x64 runtime gets the InstallRuntime fix, and its Id is FindingPrefix plus
        // "vcredist-x64".
        var x64 = Assert.Single(checks, c => c.Id == RuntimeComponentRules.FindingPrefix + "vcredist-x64");
        Assert.Equal(DriverFix.InstallRuntime, x64.Fix);
        // An installed runtime at the version used in the probe is rated Outdated, so being
        // present alone does not pass.
        Assert.Equal(RuntimeStatus.Outdated, RuntimeComponentRules.VcStatus(new VcRuntimeState(true, "14.38.33130.0")));
    }
}
