using Vallevan.Core.BrowserIntegration;
using Xunit;

namespace Vallevan.Tests.Core;

public class BrowserIntegrationTests
{
    [Fact]
    public void Register_WritesManifestsOnlyForInstalledBrowsers_OnceThenUnregisters()
    {
        var home = Directory.CreateTempSubdirectory("vallevan-bi-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(home, ".config", "chromium"));
            // Only the Chromium folder exists, so only Chromium counts as installed.
            var svc = new BrowserIntegrationService(BrowserRegistrationPlan.ForLinux(home, null, "/opt/v/vallevan-nativehost"),
                new ManifestFileSystem(), null);
            var first = svc.Register();
            Assert.Equal(1, first.Changed);
            Assert.Equal(["Chromium"], first.RegisteredBrowsers);
            var manifest = Path.Combine(home, ".config", "chromium", "NativeMessagingHosts", "com.evvozo.vallevan.json");
            Assert.Contains("\"allowed_origins\"", File.ReadAllText(manifest));
            // A second register with the manifest unchanged changes nothing.
            Assert.Equal(0, svc.Register().Changed);
            // No folder is created for a browser that is not installed.
            Assert.False(Directory.Exists(Path.Combine(home, ".mozilla")));
            // Unregistering removes the one manifest written.
            Assert.Equal(1, svc.Unregister().Changed);
            Assert.False(File.Exists(manifest));
        }
        finally { Directory.Delete(home, true); }
    }
}
