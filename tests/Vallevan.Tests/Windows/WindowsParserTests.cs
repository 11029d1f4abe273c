/*
 * Feeds captured Windows tool output (console text, CSV, JSON, a registry blob and raw UTF-16
 * bytes) to the static parsers and checks the records they return. Each test builds its input
 * inline and calls one or two parser entry points, so tests share no state and need no call order.
 * The samples include English and Turkish consoles, missing sections, empty and null text, and
 * lines that must be left alone.
 */
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.UpdateRemoval;
using Xunit;

namespace Vallevan.Tests.Windows;

// The Windows parsers on sample tool output (English and Turkish consoles).
public class WindowsParserTests
{
    [Fact]
    public void NetshFirewall_ReadsEachProfile_InEitherLanguage()
    {
        // The domain line pads "State" and "ON" with many spaces while the other profiles use one
        // space, and the sample ends with a bare "Ok." line; the expected result shows the parser
        // accepts both spacings and ignores that trailing line.
        var en = NetshFirewallParser.Parse("Domain Profile Settings:\n----\nState                                 ON\n\n" +
            "Private Profile Settings:\nState OFF\n\nPublic Profile Settings:\nState ON\nOk.\n");
        Assert.Equal(new FirewallProfiles(true, false, true), en);
        // The Turkish sample has no public-profile section, and the assertions expect that profile
        // to come back null rather than false, so an absent section stays distinct from a
        // switched-off one.
        var tr = NetshFirewallParser.Parse("Etki Alanı Profili Ayarları:\nDurum AÇIK\nÖzel Profil Ayarları:\nDurum KAPALI\n");
        Assert.Equal(true, tr!.Domain);
        Assert.Equal(false, tr.Private);
        Assert.Null(tr.Public);
        // Empty text yields null, not a record of three null profiles.
        Assert.Null(NetshFirewallParser.Parse(""));
    }

    [Fact]
    public void Sfc_Verdicts()
    {
        // The outcome is chosen from the summary sentence; a null input is expected to give
        // Unknown rather than throw.
        Assert.Equal(RepairOutcome.NoProblems, RepairOutputSummary.Sfc("Windows Resource Protection did not find any integrity violations.").Outcome);
        Assert.Equal(RepairOutcome.Repaired,
            RepairOutputSummary.Sfc("Windows Resource Protection found corrupt files and successfully repaired them.").Outcome);
        Assert.Equal(RepairOutcome.Unknown, RepairOutputSummary.Sfc(null).Outcome);
    }

    [Fact]
    public void DismComponentStore_ReadsRecommendationAndSizes()
    {
        // The raw literal's closing quotes set the indentation that is stripped, so the parser
        // sees lines starting at column zero apart from the indented breakdown lines.
        var a = DismComponentStoreParser.Parse("""
            Component Store (WinSxS) information:

            Windows Explorer Reported Size of Component Store : 8.21 GB

            Actual Size of Component Store : 7.96 GB

                Shared with Windows : 5.72 GB
                Backups and Disabled Features : 2.04 GB
                Cache and Temporary Data :  198.35 MB

            Date of Last Cleanup : 2024-01-10 09:12:33

            Number of Reclaimable Packages : 4
            Component Store Cleanup Recommended : Yes

            The operation completed successfully.
            """);
        Assert.NotNull(a);
        Assert.True(a.CleanupRecommended);
        Assert.Equal(4, a.ReclaimablePackages);
        // The bound 7 × 1024³ = 7,516,192,768 bytes holds whether 7.96 GB is scaled by 1024³
        // (about 8.55e9) or by 1000³ (7.96e9), so this check does not pin which unit base the
        // parser uses.
        Assert.True(a.ActualSizeBytes > 7L * 1024 * 1024 * 1024);
    }

    [Fact]
    public void Hosts_ParsesEntries_AndRemovesOnlyTheNamedLine()
    {
        // The third line carries two host names followed by an inline "#" comment; the expected
        // Hosts list shows the comment tail is not taken as a host.
        const string text = "# comment\n127.0.0.1 localhost\n0.0.0.0 smartscreen.microsoft.com evil.example # blocked\n";
        var entries = HostsFileParser.Parse(text);
        var blocked = Assert.Single(entries, e => e.Address == "0.0.0.0");
        Assert.Equal(["smartscreen.microsoft.com", "evil.example"], blocked.Hosts);
        // RemoveLine is given both the parsed line index and the raw line text, so it can check
        // that the line is still the one that was parsed.
        var removed = HostsFileParser.RemoveLine(text, blocked.LineIndex, blocked.Raw);
        Assert.DoesNotContain("evil.example", removed);
        Assert.Contains("localhost", removed);
        // Raw text that no longer matches the line at that index yields null instead of removing
        // whatever now sits there.
        Assert.Null(HostsFileParser.RemoveLine(text, blocked.LineIndex, "changed meanwhile"));
    }

    [Fact]
    public void ScheduledTaskCsv_FindsLogonTasks_OutsideMicrosoft()
    {
        // A header and two data rows, both with schedule type "At logon time"; they differ only in
        // task name, author, command and run-as user.
        const string csv = "\"HostName\",\"TaskName\",\"Next Run Time\",\"Status\",\"Logon Mode\",\"Last Run Time\",\"Last Result\",\"Author\","
            + "\"Task To Run\",\"Start In\",\"Comment\",\"Scheduled Task State\",\"Idle Time\",\"Power Management\",\"Run As User\","
            + "\"Delete Task If Not Rescheduled\",\"Stop Task If Runs X Hours and X Mins\",\"Schedule\",\"Schedule Type\"\n"
            + "\"PC\",\"\\Updater\",\"N/A\",\"Ready\",\"Interactive only\",\"N/A\",\"0\",\"Acme\",\"C:\\Acme\\up.exe\",\"N/A\","
            + "\"N/A\",\"Enabled\",\"Disabled\",\"\",\"user\",\"Disabled\",\"72:00:00\",\"\",\"At logon time\"\n"
            + "\"PC\",\"\\Microsoft\\Windows\\X\",\"N/A\",\"Ready\",\"Interactive only\",\"N/A\",\"0\",\"MS\",\"x.exe\",\"N/A\","
            + "\"N/A\",\"Enabled\",\"Disabled\",\"\",\"SYSTEM\",\"Disabled\",\"72:00:00\",\"\",\"At logon time\"\n";
        var rows = ScheduledTaskCsvParser.Parse(csv);
        Assert.Equal(2, rows.Count);
        // With false as the second argument, LogonTasks keeps only the row whose task name does
        // not start with \Microsoft\, although both rows run at logon.
        var logon = Assert.Single(ScheduledTaskCsvParser.LogonTasks(rows, false));
        Assert.Equal(@"C:\Acme\up.exe", logon.TaskToRun);
        // A day-first culture reads "05/01/2026" as 5 January.
        var next = SchtasksListParser.ParseDateTime("05/01/2026 08:00:00", new System.Globalization.CultureInfo("en-GB"));
        // The parse result is nullable, and .Value.DateTime compares only the clock fields.
        Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0), next!.Value.DateTime);
    }

    [Fact]
    public void CommandLines_ResolveTheRealTarget()
    {
        // Both delegates are passed as identity and always-false, so these results come from
        // parsing the command line alone; for rundll32 the target is the quoted DLL before the
        // comma, not rundll32 itself.
        var rundll = RegistryPathResolver.Resolve(@"rundll32.exe ""C:\Program Files\Acme\a.dll"",Start", s => s, _ => false);
        Assert.Equal(CommandTargetKind.Path, rundll.Kind);
        Assert.Equal(@"C:\Program Files\Acme\a.dll", rundll.Path);
        // An msiexec command gets its own kind, while an ordinary executable with an argument is
        // classified as Host.
        Assert.Equal(CommandTargetKind.MsiExec, RegistryPathResolver.Resolve("MsiExec.exe /X{1234}", s => s, _ => false).Kind);
        Assert.Equal(CommandTargetKind.Host, RegistryPathResolver.Resolve("notepad.exe file.txt", s => s, _ => false).Kind);
        // Whitespace-only input returns the shared CommandTarget.None instance itself, which
        // Assert.Same checks by reference.
        Assert.Same(CommandTarget.None, RegistryPathResolver.Resolve("  "));
        // A shortcut's relative path climbs from the link's own folder.
        var link = new ShellLinkInfo(null, null, null, @"..\..\Acme\app.exe", null);
        // Two ".." steps from C:\Tools\Links\Menu reach C:\Tools, and appending Acme\app.exe gives
        // the expected path.
        Assert.Equal(@"C:\Tools\Acme\app.exe", link.ResolveTarget(@"C:\Tools\Links\Menu"));
    }

    [Fact]
    public void UpdateRemoval_ParsesQfeJson_AndDismPackages()
    {
        // The second JSON entry has HotFixID "File 1" and null fields; Assert.Single shows
        // ParseList drops it, and Number holds the ID without its "KB" prefix.
        var updates = UpdateRemovalRules.ParseList("""[{"HotFixID":"KB5034441","Description":"Security """ +
            """Update","InstalledOn":"2024-01-10","InstalledBy":"NT AUTHORITY\\SYSTEM"},{"HotFixID":"File """ +
            """1","Description":null,"InstalledOn":null,"InstalledBy":null}]""");
        var u = Assert.Single(updates);
        Assert.Equal("5034441", u.Number);
        Assert.Equal(new DateTime(2024, 1, 10), u.InstalledOn!.Value.Date);

        // Two package blocks separated by a blank line; the first names the KB in its identity and
        // the second is a rollup package.
        var packages = UpdateRemovalRules.ParsePackages("""
            Package Identity : Package_for_KB5034441~31bf3856ad364e35~amd64~~19041.3920.1.1
            State : Installed
            Release Type : Security Update
            Install Time : 1/10/2024 9:00 AM

            Package Identity : Package_for_RollupFix~31bf3856ad364e35~amd64~~19041.3930.1.7
            State : Installed
            Release Type : Update
            Install Time : 1/10/2024 9:05 AM
            """);
        Assert.Equal(2, packages.Count);
        // Candidates splits the packages into an exact list, which holds the package whose
        // identity contains the update's KB, and a similar list, which holds the rollup package.
        var (exact, similar) = UpdateRemovalRules.Candidates(packages, u);
        Assert.Equal("Package_for_KB5034441~31bf3856ad364e35~amd64~~19041.3920.1.1", Assert.Single(exact).Identity);
        Assert.True(Assert.Single(similar).IsRollup);
        // KbOf finds a lowercase "kb" in free text and returns it in uppercase form.
        Assert.Equal("KB5034441", UpdateRemovalRules.KbOf("Description : Fix for kb5034441"));
    }

    [Fact]
    public void ProxyBlob_RoundTrips_AndProxyCanBeCleared()
    {
        // The flags combine FlagDirect and FlagProxy, and the proxy and bypass strings are written
        // into the blob that Parse reads back.
        var blob = ProxySettingsParser.Build(ConnectionSettings.FlagDirect | ConnectionSettings.FlagProxy, "203.0.113.5:8080", "<local>", "");
        var read = ProxySettingsParser.Parse(blob);
        Assert.NotNull(read);
        Assert.True(read.UsesProxy);
        Assert.Equal("203.0.113.5:8080", read.Proxy);
        // WithoutProxy returns a new blob that still parses, now with UsesProxy false.
        Assert.False(ProxySettingsParser.Parse(ProxySettingsParser.WithoutProxy(blob))!.UsesProxy);
    }

    [Fact]
    public void ConsoleText_DecodesUtf16WithoutBom()
    {
        // Encoding.Unicode.GetBytes emits UTF-16 little-endian bytes with no byte-order mark, so
        // the decoder has to recognise the encoding from the bytes themselves.
        var bytes = System.Text.Encoding.Unicode.GetBytes("Windows Resource Protection did not find any integrity violations.");
        Assert.Equal(RepairOutcome.NoProblems, RepairOutputSummary.Sfc(ConsoleTextDecoder.Decode(bytes)).Outcome);
    }
}
