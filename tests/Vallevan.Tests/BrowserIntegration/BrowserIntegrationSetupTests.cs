/*
 * Checks browser integration as Hosting's factory builds it, on a temporary Linux-style home.
 * OnTempHome points XDG_CONFIG_HOME and VALLEVAN_NATIVEHOST at test locations, creates the two
 * browser folders, runs the test body and then undoes all of it. One test enables the integration
 * and matches each host manifest's path and allowed identity against the extension folders
 * PrepareExtension writes. The other shows that EnsureRegistered rewrites a prepared folder only
 * when its stamp is from another build, and never creates one that was not prepared.
 */
using System.Text.Json.Nodes;
using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Platform;
using Vallevan.Hosting;
using Xunit;

namespace Vallevan.Tests.BrowserIntegration;

public class BrowserIntegrationSetupTests
{
    /// <summary>Runs <paramref name="body"/> with an integration built by Hosting's factory on a temp home
    /// where Chromium and Firefox look installed; XDG_CONFIG_HOME points into it so nothing is written elsewhere.</summary>
    private static void OnTempHome(Action<Vallevan.Core.BrowserIntegration.BrowserIntegration, string> body)
    {
        var home = Directory.CreateTempSubdirectory("vallevan-bi-").FullName;
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // Set before the factory runs so that manifests and extension folders land inside the
            // temporary home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            // The host beside the test binary, named outright: a checkout under the temp folder would be refused.
            Environment.SetEnvironmentVariable("VALLEVAN_NATIVEHOST", Path.Combine(AppContext.BaseDirectory, "vallevan-nativehost"));
            Directory.CreateDirectory(Path.Combine(home, ".config", "chromium"));
            Directory.CreateDirectory(Path.Combine(home, ".mozilla"));
            body(BrowserIntegrationFactory.Create(new AppPaths(home, Path.Combine(home, ".config", "vallevan"))), home);
        }
        finally
        {
            // XDG_CONFIG_HOME gets its earlier value back and VALLEVAN_NATIVEHOST is cleared. The
            // home is deleted even when the body throws.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            Environment.SetEnvironmentVariable("VALLEVAN_NATIVEHOST", null);
            Directory.Delete(home, true);
        }
    }

    private static JsonObject Json(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    [Fact]
    public void CardSwitch_WritesBothHostManifests_AndPreparedExtensionsTalkToThatHost()
    {
        // The manifest locations checked below are the Linux ones, so other systems skip the test.
        if (!OperatingSystem.IsLinux()) return;
        OnTempHome((integration, home) =>
        {
            Assert.Null(integration.HostProblem);
            Assert.True(File.Exists(integration.HostPath));
            // SetEnabled returns a result whose Success must be true.
            Assert.True(integration.SetEnabled(true)!.Success);

            var chromium = Json(Path.Combine(home, ".config", "chromium", "NativeMessagingHosts", "com.evvozo.vallevan.json"));
            var firefox = Json(Path.Combine(home, ".mozilla", "native-messaging-hosts", "com.evvozo.vallevan.json"));
            // Both manifests must name the same host file the integration reports.
            Assert.Equal(integration.HostPath, (string?)chromium["path"]);
            Assert.Equal(integration.HostPath, (string?)firefox["path"]);

            // Each prepared extension carries the script and an identity its browser's host manifest allows.
            var chromiumDir = integration.PrepareExtension(ExtensionVariant.Chromium);
            var firefoxDir = integration.PrepareExtension(ExtensionVariant.Firefox);
            foreach (var dir in new[] { chromiumDir, firefoxDir })
                Assert.Contains("\"com.evvozo.vallevan\"", File.ReadAllText(Path.Combine(dir, "background.js")));
            var key = (string)Json(Path.Combine(chromiumDir, "manifest.json"))["key"]!;
            // The Chromium origin is rebuilt from the prepared manifest's key, so the manifest and
            // the extension folder must agree on the identity.
            Assert.Equal($"chrome-extension://{BrowserIntegrationIds.ChromiumIdFromKey(key)}/", (string?)chromium["allowed_origins"]![0]);
            var geckoId = (string?)Json(Path.Combine(firefoxDir, "manifest.json"))["browser_specific_settings"]!["gecko"]!["id"];
            // Firefox is matched on the gecko id instead of an origin.
            Assert.Equal((string?)firefox["allowed_extensions"]![0], geckoId);
        });
    }

    [Fact]
    public void Startup_RefreshesOnlyPreparedFolders_WhoseStampIsStale()
    {
        OnTempHome((integration, _) =>
        {
            // Only the Chromium folder is prepared, which the last assert relies on.
            var dir = integration.PrepareExtension(ExtensionVariant.Chromium);
            var script = Path.Combine(dir, "background.js");
            var shipped = File.ReadAllText(script);

            // An edited script under a current stamp is left as it is.
            File.WriteAllText(script, "// edited");
            // The stamp still matches the running build, so the edited script survives.
            integration.EnsureRegistered();
            Assert.Equal("// edited", File.ReadAllText(script));

            // A folder from another build (different stamp) is replaced whole.
            File.WriteAllText(Path.Combine(dir, ExtensionBundle.StampFileName), "eski\n");
            File.WriteAllText(Path.Combine(dir, "old.js"), "");
            Assert.False(ExtensionBundle.IsCurrent(integration.ExtensionRoot, ExtensionVariant.Chromium));
            integration.EnsureRegistered();
            Assert.Equal(shipped, File.ReadAllText(script));
            // The leftover old.js being gone shows the folder is rebuilt rather than overlaid.
            Assert.False(File.Exists(Path.Combine(dir, "old.js")));
            Assert.True(ExtensionBundle.IsCurrent(integration.ExtensionRoot, ExtensionVariant.Chromium));
            // The Firefox folder was never prepared, and EnsureRegistered does not create it.
            Assert.False(Directory.Exists(Path.Combine(integration.ExtensionRoot, ExtensionBundle.FolderName(ExtensionVariant.Firefox))));
        });
    }
}
