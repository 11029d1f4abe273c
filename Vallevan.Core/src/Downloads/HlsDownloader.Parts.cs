using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace Vallevan.Core.Downloads;

public sealed partial class HlsDownloader
{
    /// <summary>
    /// Fetches one part into <paramref name="path"/>, through a temporary file so a part that exists
    /// is always whole. A byte-range part asks for its range; a server that sends the whole file
    /// instead has the range cut out of it. Passing failures are retried; bytes counted by a failed
    /// attempt are taken back off the progress.
    /// </summary>
    private async Task DownloadPartAsync(RequestContext ctx, HlsSegment segment, string path,
        TransferOptions options, DownloadProgress progress, CancellationToken ct)
    {
        var temp = path + ".tmp";
        var counted = new StrongBox<long>();
        await DownloadRunner.WithRetriesAsync(async () =>
        {
            progress.Add(-counted.Value);
            counted.Value = 0;
            var (response, _) = await DownloadHttp.SendAsync(_client, ctx, segment.Uri, r =>
            {
                if (segment.Length is { } length)
                    r.Headers.Range = new RangeHeaderValue(segment.Offset ?? 0, (segment.Offset ?? 0) + length - 1);
            }, ct).ConfigureAwait(false);
            using (response)
            {
                if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                    throw DownloadHttp.Classify(response);
                var skip = response.StatusCode == HttpStatusCode.OK ? segment.Offset ?? 0 : 0;
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                                 65536, FileOptions.Asynchronous))
                await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                {
                    var written = await CopyAsync(input, output, skip, segment.Length, options, progress, counted, ct)
                        .ConfigureAwait(false);
                    if (segment.Length is { } want && written < want)
                        throw new TransientDownloadException(Localization.L.T("Parça eksik geldi."));
                }
            }
            File.Move(temp, path, overwrite: true);
            return true;
        }, options.MaxRetries, ct).ConfigureAwait(false);
    }
}
