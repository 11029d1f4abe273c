/*
 * Checks the Linux tracking rules on a fixed Ubuntu-like probe. Evaluate rates each knob it finds.
 * PlanOff builds file writes and systemctl or tool commands, together with a restore entry holding
 * the earlier state. PlanRestore turns that entry back into writes and commands. The parsers that
 * read raw tool output are checked last.
 */
using Vallevan.Linux.Modules;
using Xunit;

namespace Vallevan.Tests.Linux;

public sealed class LinuxTrackingRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Apport and motd news are on, popcon already opts out, and only the linux insights source has
    /// consent.
    /// </summary>
    private static readonly LinuxTrackingProbe Ubuntu = new()
    {
        ApportDefaults = "# set this to 0 to disable apport\nenabled=1\n",
        ApportService = new UnitState("apport.service", true, true),
        PopconConf = "MY_HOSTID=\"abc\"\nPARTICIPATE=\"no\"\n",
        MotdNews = "ENABLED=1\nURLS=\"https://motd.example\"\n",
        ProAvailable = true,
        AptNews = true,
        InsightsAvailable = true,
        InsightsConsent = new Dictionary<string, bool> { ["linux"] = true, ["other"] = false },
    };

    [Fact]
    public void Evaluate_rates_each_present_knob_and_marks_vallevans_own()
    {
        // A saved entry holding the earlier PARTICIPATE="yes" content is what makes popcon count
        // as switched off by Vallevan rather than simply off.
        var saved = new LinuxRestoreEntry("popcon", Now)
            { Files = [new FileSnapshot(LinuxTrackingRules.PopconFile, true, "PARTICIPATE=\"yes\"\n", true)] };
        var checks = LinuxTrackingRules.Evaluate(Ubuntu, new LinuxTrackingRestoreStore([saved]), Now).ToDictionary(c => c.Id);

        Assert.Equal(["apport", "popcon", "motd-news", "apt-news", "ubuntu-insights"], checks.Keys);
        Assert.Equal(LinuxTrackingState.On, checks["apport"].State);
        Assert.Equal(LinuxTrackingState.OffByVallevan, checks["popcon"].State);
        Assert.Same(saved, checks["popcon"].Restore);
        // Only the sources whose consent is true are listed.
        Assert.Equal(["linux"], checks["ubuntu-insights"].Items);
        Assert.Equal(LinuxTrackingState.Off,
            LinuxTrackingRules.Evaluate(Ubuntu with { MotdNews = "ENABLED=0\n" }, new(), Now).Single(c => c.Id == "motd-news").State);
    }

    [Fact]
    public void Plan_off_edits_in_place_and_restore_puts_the_earlier_state_back()
    {
        var plan = LinuxTrackingRules.PlanOff("apport", Ubuntu, Now, null)!;
        // Only the value changes; the comment line and the line order of the defaults file
        // survive.
        Assert.Equal("# set this to 0 to disable apport\nenabled=0\n", Assert.Single(plan.Writes).Content);
        Assert.Equal(["systemctl disable --now apport.service"], plan.Commands.Select(c => c.ToString()));
        Assert.Equal(Ubuntu.ApportDefaults, plan.Restore!.Files[0].Content);

        var back = LinuxTrackingRules.PlanRestore(plan.Restore);
        Assert.Equal(Ubuntu.ApportDefaults, Assert.Single(back.Writes).Content);
        // Restore enables and starts the service in two commands, where switching off used a
        // single disable --now.
        Assert.Equal(["systemctl enable apport.service", "systemctl start apport.service"], back.Commands.Select(c => c.ToString()));

        // A second switch-off keeps the first saved state; a knob already off has no plan.
        var first = new LinuxRestoreEntry("apt-news", Now.AddDays(-3)) { AptNews = true };
        // The entry dated three days earlier comes back as is, so the restore still points at the
        // state before the first switch-off.
        Assert.Same(first, LinuxTrackingRules.PlanOff("apt-news", Ubuntu, Now, first)!.Restore);
        // popcon already reads PARTICIPATE="no", so there is nothing to switch off.
        Assert.Null(LinuxTrackingRules.PlanOff("popcon", Ubuntu, Now, null));
        Assert.Equal(["ubuntu-insights consent linux --state=false"],
            LinuxTrackingRules.PlanOff("ubuntu-insights", Ubuntu, Now, null)!.Commands.Select(c => c.ToString()));
        // A missing key is appended on its own line, and the result ends with a newline.
        Assert.Equal("A=1\nENABLED=0\n", LinuxTrackingRules.SetKey("A=1", "ENABLED", "0"));
    }

    [Fact]
    public void Parsers_read_tool_output()
    {
        // Only the exact apt_news key counts, not apt_news_url; without that key the result is
        // null.
        Assert.True(LinuxTrackingRules.ParseAptNews("apt_news                      True\napt_news_url   x\n"));
        Assert.Null(LinuxTrackingRules.ParseAptNews("http_proxy None\n"));
        Assert.Equal("linux", LinuxTrackingRules.InsightsSourceFromFileName("linux-consent.toml"));
        Assert.Null(LinuxTrackingRules.InsightsSourceFromFileName("consent.toml"));
        Assert.False(LinuxTrackingRules.ParseInsightsConsent("consent_state = false\n"));
        // static counts as enabled, masked as not enabled, and empty output as unknown.
        Assert.True(LinuxTrackingRules.ParseIsEnabled("static\n"));
        Assert.False(LinuxTrackingRules.ParseIsEnabled("masked\n"));
        Assert.Null(LinuxTrackingRules.ParseIsEnabled(""));
        Assert.True(LinuxTrackingRules.ParseIsActive("active\n"));
        Assert.False(LinuxTrackingRules.ParseIsActive("inactive\n"));
    }
}
