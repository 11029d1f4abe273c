using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Moves the bytes of one HTTP file into its part file. When the server takes byte ranges and
/// names the size, the file is split into segments fetched over several connections (an idle
/// connection takes over half of the longest remaining segment); otherwise it comes as one stream.
/// Progress of the segments is saved in the part state, so a stopped download continues where it was.
/// </summary>
public static class HttpTransfer
{
    public static async Task RunAsync(HttpClient client, RequestContext ctx, ProbeResult probe, PartState state,
        string path, TransferOptions options, DownloadProgress progress, CancellationToken ct)
    {
        var partPath = DownloadFileNames.PartPath(path);
        var statePath = DownloadFileNames.StatePath(path);
        var total = probe.TotalBytes;
        var segmented = probe.AcceptsRanges && total is > 0;

        var fresh = !File.Exists(partPath);
        if (fresh)
        {
            await using (File.Create(partPath)) { }
            // The hook (sparse file on Windows) works on the new, still empty file.
            try { DownloadFileHooks.PreparePart?.Invoke(partPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
        }

        if (segmented)
        {
            // A plan for another size, or no plan at all, starts over.
            if (fresh || state.Segments.Count == 0 || state.Segments.Max(s => s.End) != total)
                state.Segments = SegmentPlanner.InitialSplit(total!.Value, options.Connections, options.MinSplit);
        }
        else if (fresh || !probe.AcceptsRanges || state.Segments.Count != 1 || state.Segments[0].Start != 0)
        {
            state.Segments = [new Segment { Start = 0, End = total ?? long.MaxValue }];
        }
        state.TotalBytes = total;

        using var handle = File.OpenHandle(partPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read,
            FileOptions.Asynchronous);
        // The board works on these segment objects; the state gets copies of them on every save.
        var single = state.Segments[0];
        var board = new SegmentBoard(state.Segments, options.MinSplit);
        if (segmented && RandomAccess.GetLength(handle) != total) RandomAccess.SetLength(handle, total!.Value);
        if (!segmented && single.Done == 0) RandomAccess.SetLength(handle, 0);
        progress.SetDownloaded(board.Downloaded);
        if (total == 0) return;

        var validator = probe.StrongETag ? probe.ETag : probe.LastModified;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = cts.Token;
        var job = new Job(client, ctx, probe, handle, board, options, progress, validator, total);

        void Save()
        {
            state.Segments = board.Snapshot();
            state.Save(statePath);
        }

        async Task Saver()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(options.SaveInterval, token).ConfigureAwait(false);
                    // The board's count is exact; bytes written past a segment that was split meanwhile are not.
                    progress.SetDownloaded(board.Downloaded);
                    Save();
                }
            }
            catch (OperationCanceledException) { }
        }

        Save();
        var workers = segmented
            ? Enumerable.Range(0, Math.Clamp(options.Connections, 1, DownloadSettings.MaxConnectionCount))
                .Select(_ => Task.Run(() => job.SegmentWorkerAsync(token), CancellationToken.None)).ToList()
            : [Task.Run(() => job.SingleStreamAsync(single, token), CancellationToken.None)];
        var saver = Task.Run(Saver, CancellationToken.None);

        // The first real failure stops the other connections.
        Exception? failure = null;
        var running = workers.ToList();
        while (running.Count > 0)
        {
            var finished = await Task.WhenAny(running).ConfigureAwait(false);
            running.Remove(finished);
            if (finished.IsFaulted && failure == null)
            {
                failure = finished.Exception!.GetBaseException();
                cts.Cancel();
            }
        }
        cts.Cancel();
        await saver.ConfigureAwait(false);
        Save();
        progress.SetDownloaded(board.Downloaded);

        // A stop asked for by the caller wins over what the connections failed with while stopping.
        ct.ThrowIfCancellationRequested();
        if (failure != null && failure is not OperationCanceledException)
            ExceptionDispatchInfo.Capture(failure).Throw();
        if (!board.IsComplete)
            throw new DownloadException(L.T("İndirme tamamlanamadı; sunucu dosyanın tamamını göndermedi."));
    }

    private sealed class Job(HttpClient client, RequestContext ctx, ProbeResult probe, SafeFileHandle file,
        SegmentBoard board, TransferOptions options, DownloadProgress progress, string? validator, long? total)
    {
        public async Task SegmentWorkerAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var segment = board.Acquire();
                if (segment is null) return;
                try
                {
                    await WithRetriesAsync(() => FetchRangeAsync(segment, ct), () => { }, ct).ConfigureAwait(false);
                }
                finally
                {
                    board.Release(segment);
                }
            }
        }

        /// <summary>One connection for the whole file. Without range support a retry starts from the first byte.</summary>
        public Task SingleStreamAsync(Segment segment, CancellationToken ct) =>
            WithRetriesAsync(() => FetchWholeAsync(segment, ct), () =>
            {
                if (probe.AcceptsRanges) return;
                segment.Done = 0;
                RandomAccess.SetLength(file, 0);
                progress.SetDownloaded(0);
            }, ct);

        private async Task FetchRangeAsync(Segment segment, CancellationToken ct)
        {
            if (segment.IsComplete) return;
            var start = segment.Position;
            var (response, _) = await DownloadHttp.SendAsync(client, ctx, ctx.FinalUrl ?? ctx.Url, r =>
            {
                r.Headers.Range = new RangeHeaderValue(start, segment.End - 1);
                if (validator != null) r.Headers.TryAddWithoutValidation("If-Range", validator);
            }, ct).ConfigureAwait(false);
            using (response)
            {
                CheckPartial(response, start);
                await CopyAsync(response, segment, ct).ConfigureAwait(false);
            }
            if (!segment.IsComplete)
                throw new TransientDownloadException(L.T("Bağlantı bölüm bitmeden kapandı."));
        }

        private async Task FetchWholeAsync(Segment segment, CancellationToken ct)
        {
            HttpResponseMessage response;
            if (segment.Done == 0 && probe.OpenResponse is { } open)
            {
                // The probe's 200 answer already streams the file; it is used instead of asking again.
                probe.OpenResponse = null;
                response = open;
            }
            else
            {
                var start = segment.Position;
                (response, _) = await DownloadHttp.SendAsync(client, ctx, ctx.FinalUrl ?? ctx.Url, r =>
                {
                    if (start <= 0) return;
                    r.Headers.Range = new RangeHeaderValue(start, null);
                    if (validator != null) r.Headers.TryAddWithoutValidation("If-Range", validator);
                }, ct).ConfigureAwait(false);
                if (start > 0)
                {
                    try { CheckPartial(response, start); }
                    catch { response.Dispose(); throw; }
                }
                else if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                {
                    var error = DownloadHttp.Classify(response);
                    response.Dispose();
                    throw error;
                }
            }
            using (response)
                await CopyAsync(response, segment, ct).ConfigureAwait(false);
            // A stream of unknown length is complete when the server ends it.
            if (segment.End == long.MaxValue) board.CloseOpenEnded(segment);
            else if (!segment.IsComplete)
                throw new TransientDownloadException(L.T("Bağlantı dosya bitmeden kapandı."));
        }

        /// <summary>A range answer must be 206 for exactly the asked start; a 200 means the file changed
        /// (If-Range) or ranges are no longer given, and neither joins the data already written.</summary>
        private void CheckPartial(HttpResponseMessage response, long start)
        {
            if (response.StatusCode == HttpStatusCode.OK)
                throw new RemoteChangedException(L.T("Sunucudaki dosya indirme sırasında değişti; baştan indiriliyor."));
            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw DownloadHttp.Classify(response);
            var range = DownloadHttp.ParseContentRange(DownloadHttp.Header(response, "Content-Range"));
            if (range?.First != start || (total is { } size && range.Total is { } t && t != size))
                throw new RemoteChangedException(L.T("Sunucudaki dosya indirme sırasında değişti; baştan indiriliyor."));
        }

        /// <summary>Writes the body at the segment's position until the segment is full or the body ends.</summary>
        private async Task CopyAsync(HttpResponseMessage response, Segment segment, CancellationToken ct)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            progress.ConnectionOpened();
            try
            {
                await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                while (true)
                {
                    var size = TokenBucket.ReadSize(options.Limit, options.GlobalLimit);
                    int read;
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        timeout.CancelAfter(options.ReadTimeout);
                        try { read = await body.ReadAsync(buffer.AsMemory(0, size), timeout.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
                        {
                            throw new TransientDownloadException(L.T("Sunucudan bir süredir veri gelmiyor."), null, e);
                        }
                        catch (Exception e) when (e is IOException or HttpRequestException && !ct.IsCancellationRequested)
                        {
                            throw new TransientDownloadException(L.T($"Bağlantı koptu: {e.Message}"), null, e);
                        }
                    }
                    if (read == 0) return;

                    // A split may have moved the segment's end under this connection.
                    var count = board.Clamp(segment, read);
                    if (count > 0)
                    {
                        await RandomAccess.WriteAsync(file, buffer.AsMemory(0, count), segment.Position, ct).ConfigureAwait(false);
                        progress.Add(count);
                    }
                    if (options.Limit is { } own) await own.WaitAsync(read, ct).ConfigureAwait(false);
                    if (options.GlobalLimit is { } global) await global.WaitAsync(read, ct).ConfigureAwait(false);
                    if (board.Advance(segment, count) || count < read) return;
                }
            }
            finally
            {
                progress.ConnectionClosed();
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        private async Task WithRetriesAsync(Func<Task> action, Action beforeRetry, CancellationToken ct)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await action().ConfigureAwait(false);
                    return;
                }
                catch (TransientDownloadException ex) when (attempt < options.MaxRetries && !ct.IsCancellationRequested)
                {
                    progress.Note = ex.Message;
                    var wait = ex.RetryAfter ?? DownloadHttp.Backoff(attempt);
                    await Task.Delay(TimeSpan.FromMilliseconds(wait.TotalMilliseconds * DownloadHttp.BackoffScale), ct)
                        .ConfigureAwait(false);
                    beforeRetry();
                }
            }
        }
    }
}
