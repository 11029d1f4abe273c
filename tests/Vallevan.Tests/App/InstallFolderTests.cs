using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Vallevan.Core.BrowserIntegration;
using Vallevan.NativeHost;
using Xunit;

namespace Vallevan.Tests.App;

/// <summary>The App's build output is laid out as an installation: the CLI and the native host beside <c>vallevan</c>.</summary>
public class InstallFolderTests
{
    [Fact]
    public async Task AppOutput_HoldsTheCliAndTheNativeHost_WhereTheLocatorsLook()
    {
        if (!OperatingSystem.IsLinux()) return;
        // tests/Vallevan.Tests/bin/<configuration>/<framework>/ → Vallevan.App/bin/<configuration>/<framework>/
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = here.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var app = Path.Combine(root, "Vallevan.App", "bin", here.Parent.Name, here.Name);
        var home = Directory.CreateTempSubdirectory("vallevan-kurulum-").FullName;
        try
        {
            // The settings card's locator, as BrowserIntegrationFactory runs it in the App.
            Assert.Equal((Path.Combine(app, "vallevan-nativehost"), null),
                NativeHostLocator.Locate(Path.Combine(app, "vallevan"), false, null, File.Exists, null));

            // The companions run from there by their apphosts: the host answers (the App is closed on
            // this pipe) and the CLI lists its modules.
            var (hostCode, hostOut) = await Run(Path.Combine(app, "vallevan-nativehost"), [], home, new JsonObject { ["tur"] = "durum" });
            var reply = (JsonObject)JsonNode.Parse((await HostSession.ReadFrameAsync(new MemoryStream(hostOut)))!)!;
            Assert.Equal((0, false, "1.0.0"), (hostCode, reply["tamam"]!.GetValue<bool>(), reply["araci"]!.GetValue<string>()));

            var (cliCode, cliOut) = await Run(Path.Combine(app, "vallevan-cli"), ["--ev", home, "--ayar", home, "modüller"], home, null);
            Assert.Equal(0, cliCode);
            Assert.Contains("junk", Encoding.UTF8.GetString(cliOut));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private static async Task<(int Code, byte[] Out)> Run(string file, string[] args, string home, JsonObject? message)
    {
        var start = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var (name, value) in new[] { ("HOME", ""), ("XDG_DATA_HOME", ".local/share"), ("XDG_CONFIG_HOME", ".config"),
                     ("XDG_CACHE_HOME", ".cache") })
            start.Environment[name] = Path.Combine(home, value);
        // A pipe of its own, so a running Vallevan is not reached.
        start.Environment["VALLEVAN_INDIR_KANALI"] = "vallevan-test-" + Guid.NewGuid().ToString("N")[..12];
        using var process = Process.Start(start)!;
        if (message is not null) await HostSession.WriteFrameAsync(process.StandardInput.BaseStream, message);
        process.StandardInput.Close();
        var output = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(output);
        await process.WaitForExitAsync();
        return (process.ExitCode, output.ToArray());
    }
}
