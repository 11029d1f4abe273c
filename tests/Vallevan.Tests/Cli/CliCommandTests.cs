/*
 * Exercises each CLI command by invoking Program's private static methods through reflection, with
 * Console redirected into one captured string. The fixture builds a temporary home and config
 * under _root, an XdgHome over that home, and a CareEngine over a platform from PlatformFactory.
 * Each test then reads back the exit code and the text. Plant creates sized files under the home.
 * Main passes full argument lists through Program.Main and restores the language and default
 * cultures that Main changes. Exit codes asserted here are 0 for success, 1 for a failed check, 2
 * for bad usage and 3 at the licence gate.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Hosting;
using Xunit;
using Vallevan.Cli;
using CliProgram = Vallevan.Cli.Program;

namespace Vallevan.Tests.Cli;

/// <summary>
/// Console redirection is process-wide, so these tests must not run in parallel with one another.
/// </summary>
[CollectionDefinition("cli-console", DisableParallelization = true)]
public sealed class CliConsoleCollection;

/// <summary>
/// One test per CLI command on a throwaway home and config. Licensed commands are called behind the
/// gate, with the engine and platform built the way Main builds them; nothing leaves loopback.
/// </summary>
[Collection("cli-console")]
public sealed class CliCommandTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("vallevan-cli-").FullName;
    private readonly AppPaths _paths;
    private readonly CareEngine _engine;
    private readonly XdgHome _xdg;

    public CliCommandTests()
    {
        // The home is "ev" and the config is "ayar" under the root, matching the --ev and --ayar
        // flags Main is given.
        _paths = new AppPaths(Path.Combine(_root, "ev"), Path.Combine(_root, "ayar"));
        Directory.CreateDirectory(_paths.Home);
        // Disposed before the root is deleted.
        _xdg = new XdgHome(_paths.Home);
        var platform = PlatformFactory.Create(_paths, new SettingsStore(_paths));
        // One engine serves all of a test's commands. Its Platform backs the Platform property
        // below.
        _engine = new CareEngine(platform, new CareHistoryStore(_paths), new ChangeJournal(_paths));
    }

    public void Dispose()
    {
        _xdg.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private IPlatform Platform => _engine.Platform;

    private static Task<(int Code, string Out)> Run(string method, params object?[] args)
    {
        var m = typeof(CliProgram).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        // A method may return Task<int> or a plain int, and both are normalised to Task<int>. A
        // boxed int 2, for example, becomes a completed task of 2.
        return Capture(() => m.Invoke(null, args) switch { Task<int> t => t, var r => Task.FromResult((int)r!) });
    }

    private static async Task<(int Code, string Out)> Capture(Func<Task<int>> body)
    {
        // The previous streams are captured together so the finally block can restore all three
        // even if the command throws.
        var (oldOut, oldErr, oldIn) = (Console.Out, Console.Error, Console.In);
        var sw = new StringWriter();
        Console.SetOut(sw);
        // Errors go to the same writer, so Out holds both streams in the order they were written.
        Console.SetError(sw);
        // An empty reader makes any prompt read end of input at once instead of blocking.
        Console.SetIn(new StringReader(""));
        try
        {
            var code = await body();
            return (code, sw.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            Console.SetIn(oldIn);
        }
    }

    /// <summary>Main applies the language to the whole process; it is put back afterwards.</summary>
    private async Task<(int Code, string Out)> Main(params string[] args)
    {
        var (language, culture) = (L.Language, L.Culture);
        var (current, currentUi) = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        try
        {
            // The home and config flags go before the test's own arguments, so every Main run
            // stays inside the temporary folders.
            return await Run("Main", new object[] { new[] { "--ev", _paths.Home, "--ayar", _paths.ConfigDir }.Concat(args).ToArray() });
        }
        finally
        {
            // The language and the default cultures are put back even when Main throws.
            L.SetLanguage(language, culture);
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (current, currentUi);
        }
    }

    /// <summary>A file of the given size under the throwaway home (zero-filled and sparse unless asked).</summary>
    private string Plant(string relative, long bytes, bool sparse = true)
    {
        var path = Path.Combine(_paths.Home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        // A sparse file reads back as zeros without anything being written. Otherwise the bytes
        // are built in memory, so non-sparse plants are kept small.
        if (sparse) file.SetLength(bytes);
        else file.Write(Enumerable.Repeat((byte)1, (int)bytes).ToArray());
        return path;
    }

    /// <summary>
    /// Cancelled by xUnit when the test is aborted.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Modules_and_explain_run_without_a_licence_while_gated_commands_stop_at_the_gate()
    {
        var modules = await Main("modüller");
        Assert.Equal(0, modules.Code);
        Assert.Contains("junk", modules.Out);
        Assert.Equal(0, (await Main("açıkla", "junk")).Code);
        // açıkla with no module id is a usage error.
        Assert.Equal(2, (await Main("açıkla")).Code);
        // Without a licence, each gated command exits 3 and mentions lisans.
        foreach (var gated in new[] { "tara", "temizle", "disk-haritasi", "değişiklikler", "izle" })
        {
            var run = await Main(gated);
            Assert.Equal(3, run.Code);
            Assert.Contains("lisans", run.Out);
        }
        // No command at all is a usage error, while yardım succeeds.
        Assert.Equal(2, (await Main()).Code);
        Assert.Equal(0, (await Main("yardım")).Code);
    }

    [Fact]
    public async Task Modules_in_english_are_read_from_the_shipped_catalogs()
    {
        var (code, output) = await Main("--dil", "en", "modüller");
        Assert.Equal(0, code);
        Assert.Contains("junk", output);
        // English output must contain none of the listed letters.
        Assert.DoesNotMatch("[çğıöşüÇĞİÖŞÜ]", output);
    }

    [Fact]
    public async Task Licence_status_is_read_offline_and_reports_the_lock()
    {
        // Status with no licence exits 3 and points to the login command. An unknown subcommand
        // exits 2.
        var (code, output) = await Run("LicenseCommandAsync", _paths, new List<string>());
        Assert.Equal(3, code);
        Assert.Contains("vallevan-cli lisans giris", output);
        Assert.Equal(2, (await Run("LicenseCommandAsync", _paths, new List<string> { "bilinmeyen" })).Code);
    }

    [Fact]
    public async Task Scan_lists_planted_junk_large_and_duplicate_files()
    {
        // A 2 MiB cache blob is junk, and the 120 MiB iso is a large file.
        Plant(".cache/deneme-uygulama/blob.bin", 2 * 1024 * 1024);
        Plant("Belgeler/buyuk.iso", 120L * 1024 * 1024);
        // Two sparse files of equal size have identical zero content, so they form a duplicate
        // pair.
        Plant("Belgeler/a/kopya.dat", 1536 * 1024);
        Plant("Belgeler/b/kopya.dat", 1536 * 1024);

        // Scanning only reads; the junk module also looks outside the home (/tmp, /var/log).
        var scan = await Run("ScanAndPrint", _engine, new List<string> { "junk", "largefiles", "duplicates" }, Ct);
        Assert.Equal(0, scan.Code);
        Assert.Contains("deneme-uygulama", scan.Out);
        Assert.Contains("buyuk.iso", scan.Out);
        Assert.Contains("kopya.dat", scan.Out);
        // An unknown module id is a usage error.
        Assert.Equal(2, (await Run("ScanAndPrint", _engine, new List<string> { "yok-boyle-modul" }, Ct)).Code);
    }

    [Fact]
    public async Task Clean_applies_the_pre_ticked_findings_and_changes_lists_them()
    {
        // The privacy module only looks inside the home, so cleaning touches nothing but what is
        // planted here (junk would also clear old files in /tmp).
        Plant(".config/google-chrome/Default/Preferences", 10);
        // The cache and history are written non-sparse so that they hold real bytes.
        var cache = Plant(".cache/google-chrome/Default/Cache/data_1", 1024 * 1024, sparse: false);
        var history = Plant(".config/google-chrome/Default/History", 4096, sparse: false);

        // The flags come after the module id.
        var clean = await Run("RunOptimizeAsync", _engine, new List<string> { "privacy", "--evet", "--yetkisiz" }, Ct);
        Assert.Equal(0, clean.Code);
        Assert.False(File.Exists(cache));
        Assert.True(File.Exists(history), "history is not ticked at the start");

        var changes = await Run("RunJournalAsync", _engine, new List<string>(), Ct);
        Assert.Equal(0, changes.Code);
        Assert.Contains(_engine.FindModule("privacy")!.Name, changes.Out);
        // --gun 0 is rejected. So is --evet without a module id.
        Assert.Equal(2, (await Run("RunJournalAsync", _engine, new List<string> { "--gun", "0" }, Ct)).Code);
        Assert.Equal(2, (await Run("RunOptimizeAsync", _engine, new List<string> { "--evet" }, Ct)).Code);
    }

    [Fact]
    public async Task Disk_map_shows_the_biggest_folder_and_file_down_to_the_given_depth()
    {
        Plant("harita/derin/alt/en-buyuk.bin", 3 * 1024 * 1024);
        Plant("harita/kucuk.txt", 10);
        // At depth 1 below harita, the derin folder is listed but its nested alt line is not,
        // while the biggest file is still named.
        var (code, output) = await Run("RunDiskMapAsync", _paths, new List<string> { Path.Combine(_paths.Home, "harita"), "--derinlik", "1" }, Ct);
        Assert.Equal(0, code);
        Assert.Contains("derin", output);
        Assert.DoesNotContain("  alt", output);
        Assert.Contains("en-buyuk.bin", output);
        // Depth 0 is rejected.
        Assert.Equal(2, (await Run("RunDiskMapAsync", _paths, new List<string> { "--derinlik", "0" }, Ct)).Code);
    }

    [Fact]
    public async Task Shred_uninstall_and_install_monitor_say_they_are_for_windows_off_windows()
    {
        var file = Plant("gizli.txt", 100);
        // The file is planted before the skip, so off Windows the test can show shredding leaves
        // it in place.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Windows runs the real jobs");
        var shred = await Run("ShredPaths", _engine, new List<string> { file, "--evet" }, Ct);
        Assert.Equal(2, shred.Code);
        Assert.True(File.Exists(file));
        var uninstall = await Run("UninstallProgramAsync", _engine, new List<string> { file }, Ct);
        Assert.Equal(2, uninstall.Code);
        Assert.Contains("Windows", uninstall.Out);
        Assert.Equal(2, (await Run("InstallMonitorAsync", _engine, new List<string> { file }, Ct)).Code);
    }

    [Fact]
    public async Task Programs_export_writes_the_list_file()
    {
        var file = Path.Combine(_root, "programlar.json");
        var (code, output) = await Run("ProgramsAsync", _engine, new List<string> { "--disa-aktar", file }, Ct);
        Assert.Equal(0, code);
        Assert.True(File.Exists(file), output);
        // --disa-aktar without a path is a usage error.
        Assert.Equal(2, (await Run("ProgramsAsync", _engine, new List<string> { "--disa-aktar" }, Ct)).Code);
    }

    [Fact]
    public async Task Monitor_prints_one_sample_per_second()
    {
        // The argument "2" must yield exactly two lines containing CPU. A non-numeric argument
        // exits 2.
        var (code, output) = await Run("MonitorAsync", Platform, "2", Ct);
        Assert.Equal(0, code);
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("CPU")));
        Assert.Equal(2, (await Run("MonitorAsync", Platform, "x", Ct)).Code);
    }

    [Fact]
    public async Task Password_check_takes_no_argument_and_fails_on_an_empty_password_without_asking_anyone()
    {
        // Any argument is rejected with 2. With none, the empty stdin from Capture counts as no
        // password, so the result is 1.
        Assert.Equal(2, (await Run("PasswordCheckAsync", _engine, new List<string> { "parola" }, Ct)).Code);
        var (code, output) = await Run("PasswordCheckAsync", _engine, new List<string>(), Ct);
        Assert.Equal(1, code);
        Assert.Contains("Parola girilmedi", output);
    }

    [Fact]
    public async Task Info_and_system_info_read_this_machine()
    {
        var info = await Run("RunStatusAsync", Platform, new CareHistoryStore(_paths), Ct);
        Assert.Equal(0, info.Code);
        Assert.Contains("Platform", info.Out);
        // With --json, the output must begin with a JSON object.
        var json = await Run("SystemInfoAsync", Platform, new List<string> { "--json" }, Ct);
        Assert.Equal(0, json.Code);
        Assert.StartsWith("{", json.Out.TrimStart());
    }

    [Fact]
    public async Task Schedule_autocare_startup_watch_and_phones_report_their_state()
    {
        // The durum subcommands report and exit 0. Unknown subcommands exit 2. Watching startup
        // exits 0 only on Windows.
        Assert.Equal(0, (await Run("Zamanla", Platform, "durum", Ct)).Code);
        Assert.Equal(2, (await Run("Zamanla", Platform, "ayda-bir", Ct)).Code);
        Assert.Equal(0, (await Run("RunAutoCareAsync", _paths, _engine, "durum", Ct)).Code);
        Assert.Equal(2, (await Run("RunAutoCareAsync", _paths, _engine, "bilinmeyen", Ct)).Code);
        Assert.Equal(OperatingSystem.IsWindows() ? 0 : 2, (await Run("RunWatchStartupAsync", new List<string>(), Platform, Ct)).Code);
        // PhonesCommand.Run is public and synchronous, so it is wrapped in a completed task for
        // Capture.
        var phones = await Capture(() => Task.FromResult(PhonesCommand.Run(Platform, [])));
        Assert.Equal(0, phones.Code);
        Assert.Equal(2, (await Capture(() => Task.FromResult(PhonesCommand.Run(Platform, ["--kaldir"])))).Code);
    }

    [Fact]
    public async Task Report_writes_one_html_file()
    {
        Plant(".cache/deneme-uygulama/blob.bin", 2 * 1024 * 1024);
        var file = Path.Combine(_root, "rapor.html");
        // The module list comes first and --cikti names the file. The file must mention the
        // planted junk, and the output must give its path.
        var (code, output) = await Run("ReportAsync", new List<string> { "junk", "--cikti", file }, _engine, Ct);
        Assert.Equal(0, code);
        Assert.Contains("deneme-uygulama", File.ReadAllText(file));
        Assert.Contains(file, output);
    }

    [Fact]
    public async Task Dns_test_ranks_the_loopback_servers_it_is_given()
    {
        // Port 0 gives a free loopback UDP port for the fake resolver.
        using var udp = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        using var stop = new CancellationTokenSource();
        // Answers every query with its own question, flagged as a response.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var r = await udp.ReceiveAsync(stop.Token);
                // Byte 2 of a DNS header begins the flags, and 0x80 there is the QR bit, so the
                // echoed query reads as a response.
                r.Buffer[2] |= 0x80;
                await udp.SendAsync(r.Buffer, r.RemoteEndPoint, stop.Token);
            }
        });
        // Both targets are the same local endpoint, and the variable is cleared in the finally
        // block.
        Environment.SetEnvironmentVariable("VALLEVAN_YEREL_HEDEF", $"127.0.0.1:{port},127.0.0.1:{port}");
        try
        {
            var (code, output) = await Run("RunDnsTestAsync", _engine, new List<string>(), Ct);
            Assert.Equal(0, code);
            // The expected line is the endpoint followed by " *".
            Assert.Contains($"127.0.0.1:{port} *", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALLEVAN_YEREL_HEDEF", null);
            // Cancelling the token ends the echo loop at its pending receive.
            stop.Cancel();
        }
    }

    [Fact]
    public async Task Download_fetches_a_loopback_file_pauses_on_cancel_resumes_and_rejects_a_bad_address()
    {
        // Random content makes the SHA-256 check below meaningful.
        var body = RandomNumberGenerator.GetBytes(256 * 1024);
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var slow = true;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.ContentLength64 = body.Length;
                try
                {
                    // The first transfer trickles, so it can be interrupted halfway.
                    for (var at = 0; at < body.Length && ctx.Request.HttpMethod != "HEAD"; at += 16 * 1024)
                    {
                        await ctx.Response.OutputStream.WriteAsync(body.AsMemory(at, 16 * 1024));
                        if (slow) await Task.Delay(100);
                    }
                    // A client that drops mid-transfer raises HttpListenerException, which is
                    // swallowed so the next request is still served.
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        });

        var hash = Convert.ToHexStringLower(SHA256.HashData(body));
        string[] args = [$"http://127.0.0.1:{port}/dosya.bin", "--sha256", hash, "--baglanti", "1"];
        // This token stands in for Ctrl+C and fires 600 ms into the first run.
        using (var ctrlC = new CancellationTokenSource(TimeSpan.FromMilliseconds(600)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Capture(() => DownloadCommand.RunAsync(_paths, [.. args], ctrlC.Token)));
        slow = false;
        // The same arguments run again at full speed. The output must show sürdürülüyor, and the
        // saved file must match the body byte for byte.
        var (code, output) = await Capture(() => DownloadCommand.RunAsync(_paths, [.. args], Ct));
        Assert.Equal(0, code);
        Assert.Contains("sürdürülüyor", output);
        var saved = Directory.GetFiles(_paths.DownloadsDirectory, "dosya.bin", SearchOption.AllDirectories);
        Assert.Equal(body, File.ReadAllBytes(Assert.Single(saved)));
        Assert.Contains(saved[0], output);
        // An argument that is not an address is a usage error.
        Assert.Equal(2, (await Capture(() => DownloadCommand.RunAsync(_paths, ["adres-degil"], Ct))).Code);
    }
}
