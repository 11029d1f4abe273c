using System.Net.Http;
using System.Text.Json;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Update;

/// <summary>
/// Reads the release feed (a JSON array of releases) over HTTP and downloads a candidate's package,
/// hashing it while it is written and checking it against the release's SHA256SUMS.
/// </summary>
public sealed class HttpUpdateService : IUpdateService
{
    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient _http;
    private readonly Uri _feed;

    public HttpUpdateService(string installedVersion, HttpMessageHandler? handler, string feedUrl)
    {
        _feed = new Uri(feedUrl);
        _http = new HttpClient(handler ?? new SocketsHttpHandler(), disposeHandler: handler is null)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent(installedVersion, null));
    }

    /// <summary>The User-Agent Vallevan sends: "Vallevan/1.2.3", with an optional comment in brackets.</summary>
    public static string UserAgent(string appVersion, string? comment) =>
        $"Vallevan/{AppVersion.Normalize(appVersion)}" + (string.IsNullOrWhiteSpace(comment) ? "" : $" ({comment})");

    public async Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken ct)
    {
        string json = await GetStringAsync(_feed, ct).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<List<ReleaseInfo>>(json) ?? [];
        }
        catch (JsonException)
        {
            throw new UpdateException(L.T("sürüm listesi okunamadı."));
        }
    }

    public async Task<DownloadedUpdate> DownloadAsync(UpdateCandidate candidate, string directory,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        if (candidate.Sums is null)
            throw new UpdateIntegrityException(L.T($"sürümde {UpdateAssets.SumsFileName} yok."));
        var sums = Sha256Sums.Parse(await GetStringAsync(new Uri(_feed, candidate.Sums.Url), ct).ConfigureAwait(false));
        if (!sums.TryGetValue(candidate.Asset.Name, out string? expected))
            throw new UpdateIntegrityException(L.T($"{candidate.Asset.Name} için sağlama toplamı yok."));

        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, Path.GetFileName(candidate.Asset.Name));
        string actual;
        try
        {
            using var response = await _http.GetAsync(new Uri(_feed, candidate.Asset.Url),
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(L.T($"paket alınamadı (HTTP {(int)response.StatusCode})."));
            long total = response.Content.Headers.ContentLength ?? candidate.Asset.Size;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                actual = await Sha256Sums.HashAsync(source, file, ct,
                    n => progress?.Report(new UpdateProgress(UpdateStage.Downloading, n, total))).ConfigureAwait(false);
            }
            progress?.Report(new UpdateProgress(UpdateStage.Verifying, total, total));
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(L.T($"sunucuya ulaşılamadı ({ex.Message})."), ex);
        }
        if (!Sha256Sums.Matches(expected, actual))
        {
            File.Delete(path);
            throw new UpdateIntegrityException(L.T("indirilen dosyanın SHA-256 değeri sürümdekiyle eşleşmiyor."));
        }
        return new DownloadedUpdate(candidate, path, actual);
    }

    private async Task<string> GetStringAsync(Uri uri, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(FeedTimeout);
        try
        {
            using var response = await _http.GetAsync(uri, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(L.T($"sunucu yanıtı HTTP {(int)response.StatusCode}."));
            return await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(L.T($"sunucuya ulaşılamadı ({ex.Message})."), ex);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException(L.T("sunucu zamanında yanıt vermedi."));
        }
    }
}
