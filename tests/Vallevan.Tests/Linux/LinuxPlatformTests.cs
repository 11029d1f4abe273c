using Vallevan.Core.Platform;
using Vallevan.Core.Platform.Elevation;
using Vallevan.Core.Settings;
using Vallevan.Hosting;
using Xunit;

namespace Vallevan.Tests.Linux;

public sealed class LinuxPlatformTests
{
    [Fact]
    public async Task Factory_builds_every_module_and_junk_scan_finds_planted_thumbnails()
    {
        if (!OperatingSystem.IsLinux()) return;
        var home = Directory.CreateTempSubdirectory("vallevan-linux-").FullName;
        var xdg = new XdgHome(home);
        try
        {
            var paths = new AppPaths(home, Path.Combine(home, ".config", "vallevan"));
            var thumbs = Path.Combine(home, ".cache", "thumbnails", "normal");
            Directory.CreateDirectory(thumbs);
            File.WriteAllBytes(Path.Combine(thumbs, "a.png"), new byte[4096]);

            var platform = PlatformFactory.Create(paths, new SettingsStore(paths));

            Assert.Equal(
                ["junk", "packages", "privacy", "startup", "processes", "services", "diskopt", "updates", "security", "network",
                 "antitracking", "flatpak-permissions", "health", "backup", "drivers", "uninstall", "repair", "dns", "sysinfo",
                 "migration", "downloads", "largefiles", "duplicates", "emptyfolders", "disk", "password-check", "phones"],
                platform.Modules.Select(m => m.Id));
            var junk = await platform.Modules.Single(m => m.Id == "junk").ScanAsync(null, TestContext.Current.CancellationToken);
            Assert.Null(junk.Error);
            var found = Assert.Single(junk.Findings, f => f.Id == "dir:" + Path.Combine(home, ".cache", "thumbnails"));
            Assert.Equal((4096L, 1), (found.SizeBytes, found.ItemCount));
        }
        finally
        {
            xdg.Dispose();
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Helper_mode_answers_line_json_under_the_linux_policy()
    {
        // HelperMode.RunAsync hands stdin/stdout to exactly this call.
        var input = new StringReader("{\"op\":\"ping\"}\n{\"op\":\"run\",\"file\":\"rm\",\"args\":[\"-rf\",\"/tmp/x\"]}\n{\"op\":\"exit\"}\n");
        var output = new StringWriter();
        var rc = await HelperServer.RunAsync(input, output, HelperPolicy.Linux(), new CommandRunner(), TestContext.Current.CancellationToken);

        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(HelperJson.Deserialize<HelperResponse>).ToList();
        Assert.Equal(0, rc);
        Assert.Equal(3, answers.Count);
        Assert.Equal((true, "pong"), (answers[0]!.Ok, answers[0]!.Out));
        Assert.False(answers[1]!.Ok);   // rm is not on the policy's list
        Assert.True(answers[2]!.Ok);
        Assert.True(Vallevan.Linux.HelperMode.IsRequested(["--yardimci", "--dil", "en"]));
    }
}
