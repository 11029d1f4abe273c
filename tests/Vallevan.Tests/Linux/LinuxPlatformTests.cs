/*
 * Runs Linux pieces against temporary folders and in-memory streams: the platform factory and its
 * junk scan, the line-JSON helper server under the Linux policy, refusal of a wrongly named update
 * package, a manual trash move under a culture with another calendar, the SSH root-login fix with
 * a fake privileged runner, and child processes given stdin they never read. Tests that need Linux
 * or dpkg-deb return early when those are absent, so they pass without asserting. Every test that
 * creates a temp folder deletes it in finally, where the culture and the XdgHome are also
 * restored.
 */
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Platform.Elevation;
using Vallevan.Core.Settings;
using Vallevan.Core.Update;
using Vallevan.Hosting;
using Vallevan.Linux;
using Vallevan.Linux.Modules;
using Xunit;

namespace Vallevan.Tests.Linux;

public sealed class LinuxPlatformTests
{
    [Fact]
    public async Task Factory_builds_every_module_and_junk_scan_finds_planted_thumbnails()
    {
        // Elsewhere the test returns at once and passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        var home = Directory.CreateTempSubdirectory("vallevan-linux-").FullName;
        // Created before try and disposed in finally, so whatever it changes for the temp home is
        // undone even when an assertion fails.
        var xdg = new XdgHome(home);
        try
        {
            var paths = new AppPaths(home, Path.Combine(home, ".config", "vallevan"));
            var thumbs = Path.Combine(home, ".cache", "thumbnails", "normal");
            Directory.CreateDirectory(thumbs);
            // One 4096-byte file is planted in the thumbnail cache for the scan to find.
            File.WriteAllBytes(Path.Combine(thumbs, "a.png"), new byte[4096]);

            var platform = PlatformFactory.Create(paths, new SettingsStore(paths));

            // The list is compared in order, so adding, removing or reordering a module changes
            // the expected list.
            Assert.Equal(
                ["junk", "packages", "privacy", "startup", "processes", "services", "diskopt", "updates", "security", "network",
                 "antitracking", "flatpak-permissions", "health", "backup", "drivers", "uninstall", "repair", "dns", "sysinfo",
                 "migration", "downloads", "largefiles", "duplicates", "emptyfolders", "disk", "password-check", "phones"],
                platform.Modules.Select(m => m.Id));
            var junk = await platform.Modules.Single(m => m.Id == "junk").ScanAsync(null, TestContext.Current.CancellationToken);
            Assert.Null(junk.Error);
            // The finding is for the thumbnails folder, not its "normal" subfolder, with the id
            // prefix "dir:".
            var found = Assert.Single(junk.Findings, f => f.Id == "dir:" + Path.Combine(home, ".cache", "thumbnails"));
            // 4096 bytes and one item match the single planted file.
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

        // The server writes one JSON answer per line, in request order.
        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(HelperJson.Deserialize<HelperResponse>).ToList();
        Assert.Equal(0, rc);
        Assert.Equal(3, answers.Count);
        Assert.Equal((true, "pong"), (answers[0]!.Ok, answers[0]!.Out));
        Assert.False(answers[1]!.Ok);   // rm is not on the policy's list
        // The exit request is answered before the loop stops, which gives the third answer and the
        // return code 0.
        Assert.True(answers[2]!.Ok);
        Assert.True(Vallevan.Linux.HelperMode.IsRequested(["--yardimci", "--dil", "en"]));
    }
    [Fact]
    public async Task Helper_refuses_an_update_package_of_another_name_and_installs_nothing()
    {
        if (!OperatingSystem.IsLinux() || !File.Exists("/usr/bin/dpkg-deb")) return;
        // Turkish UI text so the refusal message matches; disposing restores the language.
        using var turkish = L.Use(UiLanguage.Turkish);
        var ct = TestContext.Current.CancellationToken;
        var root = Directory.CreateTempSubdirectory("vallevan-deb-").FullName;
        try
        {
            // A real package named "vallevan-baska" under the staging folder the policy accepts.
            var tree = Path.Combine(root, "paket");
            Directory.CreateDirectory(Path.Combine(tree, "DEBIAN"));
            Directory.CreateDirectory(Path.Combine(tree, "usr", "share", "doc", "vallevan-baska"));
            File.WriteAllText(Path.Combine(tree, "usr", "share", "doc", "vallevan-baska", "BENIOKU"), "deneme\n");
            File.WriteAllText(Path.Combine(tree, "DEBIAN", "control"),
                "Package: vallevan-baska\nVersion: 9.9.9\nArchitecture: amd64\nMaintainer: Deneme <deneme@localhost>\nDescription: deneme\n");
            var staging = Directory.CreateDirectory(Path.Combine(root, "vallevan", "guncelleme")).FullName;
            // The file name looks like the app's own package, but the control file names another
            // package, so only the package metadata can catch it.
            var deb = Path.Combine(staging, "vallevan_9.9.9_amd64.deb");
            var runner = new CommandRunner();
            Assert.True((await runner.RunAsync("/usr/bin/dpkg-deb", ct, "--root-owner-group", "--build", tree, deb)).Success);
            string sha;
            // The real hash goes in the request, so the refusal comes from the package name and
            // not from a checksum mismatch.
            await using (var file = File.OpenRead(deb)) sha = await Sha256Sums.HashAsync(file, null, ct);

            var answer = await HelperServer.HandleAsync(
                new HelperRequest { Op = "install-deb", File = deb, Sha256 = sha }, HelperPolicy.Linux(), runner, ct);

            Assert.False(answer.Ok);
            Assert.Equal("Bu dosya Vallevan paketi değil; kurulmadı.", answer.Err);
            // dpkg-query failing shows the package was never installed.
            Assert.False((await runner.RunAsync("/usr/bin/dpkg-query", ct, "-W", "vallevan-baska")).Success);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Manual_trash_move_is_found_again_under_a_culture_with_another_calendar()
    {
        var home = Directory.CreateTempSubdirectory("vallevan-trash-").FullName;
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var file = Path.Combine(home, "rapor.txt");
            File.WriteAllText(file, "x");
            // With gio off the manual path is used, and without top-dir scanning the search stays
            // in the given Trash folder.
            var trash = new FreedesktopTrashService(new AppPaths(home, home), new CommandRunner(), Path.Combine(home, "Trash"),
                useGio: false, scanTopDirs: false);
            // Switched after the service is built, so the trash entry's date is written and read
            // back under the Thai Buddhist calendar.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");

            Assert.True(trash.MoveManually(file));
            Assert.NotNull(trash.Locate(file, DateTimeOffset.Now));
        }
        finally
        {
            // Restores the culture so later tests in the same process are unaffected.
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Root_login_fix_reloads_the_sshd_unit_where_no_ssh_unit_exists()
    {
        var home = Directory.CreateTempSubdirectory("vallevan-ssh-").FullName;
        try
        {
            var paths = new AppPaths(home, Path.Combine(home, "config"));
            var privileged = new SshdOnlyRunner();
            // Trash is left null because this fix does not use it.
            var module = new SecurityModule(new PlatformServices
            {
                Paths = paths, Settings = new SettingsStore(paths), Commands = new CommandRunner(), Trash = null!, Privileged = privileged,
            });
            // The finding carries fix id "ssh-root-disable" and needs elevation, so the fix goes
            // through the privileged runner.
            var finding = SecurityModule.ToFinding(new SecurityCheck("ssh-root", "SSH", "root", "", Severity.High, "ssh-root-disable", RequiresElevation: true));

            var result = await module.FixAsync([finding], null, TestContext.Current.CancellationToken);

            // One success even though reloading "ssh" fails, because the module goes on to reload
            // "sshd".
            Assert.Equal(1, result.Succeeded);
            Assert.Contains("systemctl reload sshd", privileged.Runs);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Stdin_the_child_never_reads_becomes_a_result_not_an_exception_or_a_hang()
    {
        if (!OperatingSystem.IsLinux()) return;
        var ct = TestContext.Current.CancellationToken;
        var runner = new CommandRunner();
        // 1 MiB is far past a typical pipe buffer, so writing it blocks if the child never reads.
        var payload = new string('x', 1 << 20);

        // "true" exits without reading stdin; WaitAsync caps the test at 20 seconds if the runner
        // hangs.
        var exited = await runner.RunAsync("true", [], ct, stdin: payload).WaitAsync(TimeSpan.FromSeconds(20), ct);
        // sleep never reads stdin, so only the 1-second timeout can end the run.
        var stuck = await runner.RunAsync("sleep", ["30"], ct, timeout: TimeSpan.FromSeconds(1), stdin: payload).WaitAsync(TimeSpan.FromSeconds(20), ct);

        Assert.Equal((0, false), (exited.ExitCode, exited.TimedOut));
        Assert.True(stuck.TimedOut);
    }

    /// <summary>A distribution whose SSH unit is "sshd": reloading "ssh" fails as systemctl does.</summary>
    private sealed class SshdOnlyRunner : IPrivilegedRunner
    {
        /// <summary>
        /// Each call is recorded as the file and its arguments joined by spaces, for the test to
        /// search.
        /// </summary>
        public List<string> Runs { get; } = [];
        public bool IsAvailable => true;
        public bool IsAlreadyElevated => true;

        public Task<CommandResult> RunAsync(string file, IReadOnlyList<string> args, CancellationToken ct, TimeSpan? timeout = null)
        {
            Runs.Add(file + " " + string.Join(' ', args));
            // Contains compares whole arguments, so only the argument "ssh" fails, with exit code
            // 5, while "sshd" succeeds.
            return Task.FromResult(args.Contains("ssh")
                ? new CommandResult(5, "", "Failed to reload ssh.service: Unit ssh.service not found.")
                : new CommandResult(0, "", ""));
        }

        /// <summary>
        /// File writes always succeed, so only the reload step can fail.
        /// </summary>
        public Task<CommandResult> WriteFileAsync(string path, string content, CancellationToken ct) => Task.FromResult(new CommandResult(0, "", ""));
    }
}
