/*
 * Tests two links between browser and App. First, two length-prefixed frames are fed through
 * HostSession while no App pipe is listening, so the channel calls the launcher, which starts
 * DownloadService in-process. The test checks the replies, the downloaded bytes and the Downloads
 * page. Second, the settings card's switch is turned off, on and off, and each browser's host
 * manifest must appear and vanish with it. Both tests run inside a Shell, and the first overrides
 * VALLEVAN_INDIR_KANALI, restoring it afterwards.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Vallevan.App.Services;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;
using Vallevan.Core.Downloads;
using Vallevan.NativeHost;
using Xunit;

namespace Vallevan.Tests.App;

/// <summary>The browser's hand-off through the native host into the App, and the settings card that registers that host.</summary>
public class DownloadHandOffTests
{
    /// <summary>"Starting Vallevan" in-process: what App does first at start-up, DownloadService.Start.</summary>
    private sealed class AppStart : IVallevanLauncher
    {
        /// <summary>
        /// Counts Start calls so the test can assert that the host launched the App exactly once.
        /// </summary>
        public int Starts;
        public string? Start() { Starts++; DownloadService.Start(); return null; }
    }

    /// <summary>
    /// Prefixes the UTF-8 body with its byte length as a 4-byte little-endian unsigned integer. For
    /// example, "{}" is 2 bytes and becomes 02 00 00 00 followed by the two braces.
    /// </summary>
    private static byte[] Frame(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    [AvaloniaFact]
    public async Task HostWithAppClosed_StartsIt_AndTheDownloadsPageListsTheFetchedFile()
    {
        using var shell = new Shell();
        // The previous value is kept here and written back in the finally block.
        var pipe = Environment.GetEnvironmentVariable("VALLEVAN_INDIR_KANALI");
        // The host's pipe override is the App's pipe name too; a unique one keeps a running Vallevan out.
        Environment.SetEnvironmentVariable("VALLEVAN_INDIR_KANALI", "vallevan-test-" + Guid.NewGuid().ToString("N")[..12]);
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("vallevan ", 5000)));
        // Binding port 0 makes the OS choose a free loopback port, which is read and released for
        // HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var http = new HttpListener { Prefixes = { url } };
        http.Start();
        // Serves the same 45,000 bytes (9 characters times 5000) to every request. Once http.Stop
        // runs, GetContextAsync throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                try
                {
                    var c = await http.GetContextAsync();
                    c.Response.ContentLength64 = data.Length;
                    await c.Response.OutputStream.WriteAsync(data);
                    c.Response.Close();
                }
                catch (Exception) { return; }
            }
        });
        var app = new AppStart();
        try
        {
            // DefaultPipeName is read after the override is set, so the channel looks for the
            // unique pipe. app is the launcher the channel falls back on.
            var channel = new VallevanChannel(new VallevanPipeClient(VallevanPipeClient.DefaultPipeName()), app, VallevanChannelTimings.Default);
            // Both frames sit back to back in one stream, which ends after the durum frame.
            var input = new MemoryStream([
                .. Frame($"{{\"tur\":\"indir\",\"url\":\"{url}dosya\",\"dosyaAdi\":\"teslim.bin\",\"start\":true}}"),
                .. Frame("{\"tur\":\"durum\"}")]);
            var output = new MemoryStream();
            // The session must finish within 30 seconds with exit code 0.
            Assert.Equal(0, await new HostSession(channel, "1.0.0").RunAsync(input, output, TimeSpan.FromSeconds(30)));
            output.Position = 0;
            // Replies come back in request order: first the indir reply, then the durum one.
            var added = (JsonObject)JsonNode.Parse((await HostSession.ReadFrameAsync(output))!)!;
            var status = (JsonObject)JsonNode.Parse((await HostSession.ReadFrameAsync(output))!)!;
            Assert.Equal(1, app.Starts);
            Assert.True(added["tamam"]!.GetValue<bool>(), added.ToJsonString());
            Assert.True(status["tamam"]!.GetValue<bool>());
            // This kimlik is the key used below to find the download in DownloadService.Manager
            // and in the page's rows.
            var id = added["kimlik"]!.GetValue<string>();

            shell.Vm.NavigateCommand.Execute(shell.Vm.DownloadsItem);
            // The download runs in the background, so the UI is pumped for up to 20 seconds until
            // it completes.
            await AppShellTests.Until(() => DownloadService.Manager.Get(id)?.Item.Status == DownloadStatus.Completed, 20);
            var file = Assert.Single(Directory.GetFiles(shell.Paths.DownloadsDirectory, "teslim.bin", SearchOption.AllDirectories));
            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.Contains(shell.Vm.Downloads.Rows, r => r.Id == id && r.Name == "teslim.bin");
            await AppShellTests.Until(() => shell.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "teslim.bin"), 20);
        }
        finally
        {
            // StopAsync stops the service the launcher started. Stopping the listener ends the
            // server loop, and the pipe override is undone.
            await DownloadService.StopAsync();
            http.Stop();
            Environment.SetEnvironmentVariable("VALLEVAN_INDIR_KANALI", pipe);
        }
    }

    [AvaloniaFact]
    public async Task SettingsCardSwitch_RegistersAndRemovesTheHostForChromiumAndFirefox()
    {
        // Creating these two folders makes Chromium and Firefox look installed under the temporary
        // home.
        if (!OperatingSystem.IsLinux()) return;
        using var shell = new Shell();
        Directory.CreateDirectory(Path.Combine(shell.Home, ".config", "chromium"));
        Directory.CreateDirectory(Path.Combine(shell.Home, ".mozilla"));
        string[] manifests =
        [
            Path.Combine(shell.Home, ".config", "chromium", "NativeMessagingHosts", "com.evvozo.vallevan.json"),
            Path.Combine(shell.Home, ".mozilla", "native-messaging-hosts", "com.evvozo.vallevan.json"),
        ];
        shell.Vm.NavigateCommand.Execute(shell.Vm.SettingsItem);
        AppShellTests.Dispatch();
        var card = shell.Find<BrowserIntegrationCard>();
        var vm = Assert.IsType<BrowserIntegrationViewModel>(card.DataContext);
        var toggle = card.GetVisualDescendants().OfType<ToggleSwitch>().Single();

        // The first false checks the unregistered starting state, true must write both manifests,
        // and the last false must remove them. Each step waits up to 20 seconds for Busy to clear.
        foreach (var on in new[] { false, true, false })
        {
            toggle.IsChecked = on;
            Assert.Equal(on, vm.Enabled);
            // Registered: the status names both browsers and the host the manifests point at.
            await AppShellTests.Until(() => !vm.Busy && manifests.All(m => File.Exists(m) == on)
                && vm.StatusText.Contains("vallevan-nativehost") == on && (!on || vm.StatusText.Contains("Firefox")), 20);
        }
    }
}
