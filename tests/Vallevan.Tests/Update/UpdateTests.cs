/*
 * Tests the update path: HttpUpdateService reads a release feed through a local HTTP handler,
 * UpdateSelector and Updater pick the newest final release for the Linux .deb target, and the
 * download is checked against the release's SHA256SUMS file. The feed holds a prerelease, a draft,
 * the expected release and the current version. One variant serves altered package bytes so
 * verification fails. Version comparison and tag parsing are tested on their own.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Vallevan.Core.Update;
using Xunit;

namespace Vallevan.Tests.Update;

public sealed class UpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vallevan-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Serves fixed bodies by path and records what was asked; nothing leaves the process.</summary>
    private sealed class Feed(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the request path, a space and the User-Agent header, which the check test
        /// uses to confirm the agent string.
        /// </summary>
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.AbsolutePath + " " + request.Headers.UserAgent);
            // Bodies are looked up by AbsolutePath only, so relative and absolute download URLs on
            // any host reach the same entries; an unknown path gets a 404.
            return Task.FromResult(files.TryGetValue(request.RequestUri.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private static (Feed Feed, byte[] Package) Serve(bool tampered)
    {
        byte[] package = Encoding.UTF8.GetBytes("deb 1.2.0");
        // The checksum is lowercase hex SHA-256, written as "hash, two spaces, file name" in the
        // SHA256SUMS entry.
        string hash = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        // The 2.0.0 prerelease and the 1.3.0 draft must be skipped, leaving 1.2.0 as the newest
        // final release; 1.1.0 equals the running version. Only 1.2.0 has a checksum file.
        const string feed = """
            [
              { "tag_name": "v2.0.0", "prerelease": true,
                "assets": [ { "name": "vallevan_2.0.0_amd64.deb", "browser_download_url": "/p/2", "size": 1 } ] },
              { "tag_name": "v1.3.0", "draft": true,
                "assets": [ { "name": "vallevan_1.3.0_amd64.deb", "browser_download_url": "/p/3", "size": 1 } ] },
              { "tag_name": "v1.2.0", "body": "## Yenilikler\n- DNS testi", "published_at": "2026-12-01T10:00:00Z",
                "assets": [ { "name": "vallevan_1.2.0_amd64.deb", "browser_download_url": "/p/vallevan_1.2.0_amd64.deb", "size": 9 },
                            { "name": "SHA256SUMS", "browser_download_url": "https://updates.invalid/p/SHA256SUMS", "size": 90 } ] },
              { "tag_name": "v1.1.0", "assets": [ { "name": "vallevan_1.1.0_amd64.deb", "browser_download_url": "/p/1", "size": 1 } ] }
            ]
            """;
        return (new Feed(new()
        {
            ["/feed.json"] = Encoding.UTF8.GetBytes(feed),
            ["/p/SHA256SUMS"] = Encoding.UTF8.GetBytes($"{hash}  vallevan_1.2.0_amd64.deb\n"),
            ["/p/vallevan_1.2.0_amd64.deb"] = tampered ? Encoding.UTF8.GetBytes("deb 1.2.0!") : package,
        }), package);
    }

    /// <summary>
    /// The running version carries "+abc" build metadata; the User-Agent check shows it is dropped
    /// there.
    /// </summary>
    private static Updater NewUpdater(Feed feed, string dir) => new(
        new HttpUpdateService("1.1.0+abc", feed, "https://updates.invalid/feed.json"),
        // The target Detect gives the .deb install, so the check asks for the package Linux names.
        UpdateTarget.Detect(new InstallContext { IsWindows = false, ProcessPath = "/usr/lib/vallevan/vallevan", CanElevate = true }),
        null, "1.1.0+abc", dir);

    [Fact]
    public async Task Check_offers_the_newest_final_release_and_its_package_verifies()
    {
        var (feed, package) = Serve(tampered: false);
        var updater = NewUpdater(feed, _dir);

        var result = await updater.CheckAsync(CancellationToken.None);

        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal("1.2.0", result.Candidate!.VersionText);
        // The "## " heading marker is stripped and the "- " item becomes "• "; 5 is the most lines
        // wanted.
        Assert.Equal(["Yenilikler", "• DNS testi"], result.Candidate.ChangelogLines(5));
        // The request went out with User-Agent "Vallevan/1.1.0", without the "+abc" part.
        Assert.Contains("/feed.json Vallevan/1.1.0", feed.Asked);

        var service = new HttpUpdateService("1.1.0", feed, "https://updates.invalid/feed.json");
        var stages = new List<UpdateStage>();
        var downloaded = await service.DownloadAsync(result.Candidate, _dir, new SyncProgress(p => stages.Add(p.Stage)), CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(downloaded.FilePath));
        // Distinct collapses repeated reports, so the download reports downloading before
        // verifying and no other stage.
        Assert.Equal([UpdateStage.Downloading, UpdateStage.Verifying], stages.Distinct());
    }

    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }

    [Fact]
    public async Task A_package_that_does_not_match_its_checksum_is_refused_and_removed()
    {
        var (feed, _) = Serve(tampered: true);
        var service = new HttpUpdateService("1.1.0", feed, "https://updates.invalid/feed.json");
        var candidate = UpdateSelector.Select(await service.GetReleasesAsync(CancellationToken.None), "1.1.0", UpdateAssetKind.LinuxDeb)!;

        await Assert.ThrowsAsync<UpdateIntegrityException>(() =>
            service.DownloadAsync(candidate, _dir, new SyncProgress(_ => { }), CancellationToken.None));
        // After the integrity failure nothing is left in the target folder.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task Unreachable_feed_is_a_failed_check_not_an_exception()
    {
        // With an empty feed the request gets a 404. CheckAsync reports that as a Failed status
        // whose reason contains the code, instead of throwing.
        var result = await NewUpdater(new Feed([]), _dir).CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Contains("404", result.Reason);
    }

    /// <summary>
    /// Parts compare as numbers, so 1.10.0 &gt; 1.9.9. A "v" prefix and a missing patch do not
    /// matter, and build metadata is ignored. "1.2.3-beta" is expected to compare below "0.0.1".
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("v1.2", "1.2.0", 0)]
    [InlineData("1.2.3+abc", "1.2.3", 0)]
    [InlineData("1.2.3-beta", "0.0.1", -1)]
    public void Versions_compare_numerically(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(AppVersion.Compare(a, b)));

    [Fact]
    public void Only_final_version_tags_parse()
    {
        // Prerelease tags and single-number tags yield null; a null version normalizes to "0.0.0".
        Assert.Null(ReleaseVersion.Parse("1.2.3-rc1"));
        Assert.Null(ReleaseVersion.Parse("1"));
        Assert.Equal("0.0.0", AppVersion.Normalize(null));
    }
}
