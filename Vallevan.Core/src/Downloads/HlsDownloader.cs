using System.Buffers;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Downloads an HLS stream: reads the playlist (following a master list to its
/// best variant), fetches the parts in parallel into a resumable part folder,
/// then joins them into a single file.
/// </summary>
public sealed partial class HlsDownloader
{
    public const int MaxPlaylistBytes = 8388608;

    private readonly HttpClient _client;
    private readonly DownloadRunner _runner;

    public HlsDownloader(HttpClient client, DownloadRunner runner)
    {
        _client = client;
        _runner = runner;
    }

    public static string SegmentDirectory(string filePath) => filePath + ".ferahpart.d";

    public static void DeleteSegmentDirectory(string filePath)
    {
        var dir = SegmentDirectory(filePath);
        if (!Directory.Exists(dir))
            return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                // Only .seg and .seg.tmp files are deleted. Any other file keeps the folder from
                // being removed, and IO or permission errors leave things as they are.
                if (file.EndsWith(".seg", StringComparison.Ordinal) || file.EndsWith(".seg.tmp", StringComparison.Ordinal))
                    File.Delete(file);
            }
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static string EncryptedMessage(string method) =>
        L.T($"Bu yayın şifreli ({method}). Vallevan şifreli ya da kopya korumalı (DRM) yayınları indirmez.");

    public static string LiveMessage =>
        L.T("Bu canlı bir yayın (listenin sonu yok). Vallevan yalnızca tamamlanmış yayınları indirir.");

    public async Task<string> RunAsync(DownloadItem item, RequestContext ctx, Uri playlistUrl,
        TransferOptions options, DownloadProgress progress, CancellationToken ct)
    {
        progress.Phase = L.T("Liste okunuyor");
        var (text, finalUrl) = await DownloadRunner.WithRetriesAsync(
            () => FetchTextAsync(ctx, playlistUrl, ct), options.MaxRetries, ct).ConfigureAwait(false);
        var playlist = HlsParser.Parse(text, finalUrl);
        // A master list can declare encryption too, so it is checked before any variant is
        // fetched.
        if (playlist.Encryption is { } masterMethod)
            throw new DownloadRefusedException(EncryptedMessage(masterMethod));

        if (playlist.IsMaster)
        {
            var best = playlist.Best ?? throw new DownloadException(L.T("Listede kalite seçeneği yok."), null);
            (text, finalUrl) = await DownloadRunner.WithRetriesAsync(
                () => FetchTextAsync(ctx, best.Uri, ct), options.MaxRetries, ct).ConfigureAwait(false);
            playlist = HlsParser.Parse(text, finalUrl);
            // Only one level of master list is followed.
            if (playlist.IsMaster)
                throw new DownloadException(L.T("Liste beklenmedik biçimde (ana liste içinde ana liste)."), null);
        }

        if (playlist.Encryption is { } method)
            throw new DownloadRefusedException(EncryptedMessage(method));
        if (playlist.IsLive)
            throw new DownloadRefusedException(LiveMessage);
        if (playlist.Segments.Count == 0)
            throw new DownloadException(L.T("Listede indirilecek parça yok."), null);

        // Fragmented MP4 parts join into an MP4 as they are; TS parts become
        // MP4 only when ffmpeg is there to remux them.
        var fragmented = playlist.Init is not null;
        // ffmpeg is looked up only for TS parts, because fragmented MP4 parts already join into an
        // MP4.
        var ffmpeg = item.RemuxToMp4 && !fragmented ? MediaTools.FindFfmpeg() : null;
        var extension = fragmented || ffmpeg != null ? ".mp4" : ".ts";
        var stem = Stem(item.SuggestedFileName, ctx.Url);
        var filePath = _runner.ResolvePath(item, DownloadFileNames.Sanitize(stem + extension, null), CurrentSettings(), progress);

        var dir = SegmentDirectory(filePath);
        var statePath = DownloadFileNames.StatePath(filePath);
        var count = playlist.Segments.Count;
        var state = PartState.Load(statePath);
        // Any mismatch in kind, page URL, part count or final playlist URL means the saved part
        // numbers may point at different segments, so the old part files are deleted and progress
        // starts over.
        if (state is null || state.Kind != DownloadKind.Hls || state.Url != item.Url
            || state.PartCount != count || state.PlaylistUrl != finalUrl.AbsoluteUri)
        {
            DeleteSegmentDirectory(filePath);
            state = new PartState
            {
                Kind = DownloadKind.Hls,
                Url = item.Url,
                PlaylistUrl = finalUrl.AbsoluteUri,
                PartCount = count,
            };
        }
        Directory.CreateDirectory(dir);

        var parts = new List<(int Index, HlsSegment Segment)>();
        // The init section takes index -1, so it is stored as init.seg, joined before every media
        // part, and left out of the part counts, which only count indices of 0 or more.
        if (playlist.Init is { } init)
            parts.Add((-1, init));
        parts.AddRange(playlist.Segments.Select((s, i) => (i, s)));

        var gate = new object();
        // A part counts as done only if it is recorded in the state and its file still exists; a
        // recorded part whose file is gone is downloaded again.
        var done = new HashSet<int>(state.PartsDone.Where(i => File.Exists(SegmentPath(dir, i))));
        // The starting byte count includes the init part, but the part count does not.
        progress.SetDownloaded(done.Sum(i => new FileInfo(SegmentPath(dir, i)).Length));
        progress.SetParts(done.Count(i => i >= 0), count);
        // The total size is unknown until every part has been fetched.
        progress.Total = null;
        progress.Resumable = true;
        progress.Phase = L.T("İndiriliyor");

        var pending = new Queue<(int Index, HlsSegment Segment)>(parts.Where(p => !done.Contains(p.Index)));
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = cts.Token;

        void SaveState()
        {
            lock (gate)
            {
                state.PartsDone = done.Order().ToList();
                state.Save(statePath);
            }
        }

        async Task Worker()
        {
            while (!token.IsCancellationRequested)
            {
                (int Index, HlsSegment Segment) next;
                lock (gate)
                {
                    if (pending.Count == 0)
                        return;
                    next = pending.Dequeue();
                }

                progress.ConnectionOpened();
                try
                {
                    await DownloadPartAsync(ctx, next.Segment, SegmentPath(dir, next.Index), options, progress, token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    progress.ConnectionClosed();
                }

                lock (gate)
                {
                    done.Add(next.Index);
                    progress.SetParts(done.Count(i => i >= 0), count);
                }
            }
        }

        async Task Saver()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(options.SaveInterval, token).ConfigureAwait(false);
                    SaveState();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        SaveState();
        // Between 1 and 16 workers run. They start with CancellationToken.None so each one starts
        // even after cancellation; it checks the linked token itself and returns quietly.
        var workers = Enumerable.Range(0, Math.Clamp(options.Connections, 1, DownloadSettings.MaxConnectionCount))
            .Select(_ => Task.Run(Worker, CancellationToken.None))
            .ToList();
        var saver = Task.Run(Saver, CancellationToken.None);

        Exception? failure = null;
        var running = workers.ToList();
        // Only the first faulted worker is kept as the failure, and it cancels the rest. Later
        // faults, which are often just that cancellation, are ignored.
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
        // When every worker ended normally, this cancel is what stops the saver loop.
        cts.Cancel();

        try
        {
            await saver.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // This save runs after the saver has stopped, so the state lists every finished part even
        // when the run failed or was cancelled, and the next run can resume from there.
        SaveState();

        // A failure that is only a cancellation is not rethrown here; the caller's token decides
        // below whether the run was cancelled.
        if (failure != null && failure is not OperationCanceledException)
            ExceptionDispatchInfo.Capture(failure).Throw();
        ct.ThrowIfCancellationRequested();

        progress.Phase = L.T("Birleştiriliyor");
        var partPath = DownloadFileNames.PartPath(filePath);
        await using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None,
                         1048576, FileOptions.Asynchronous))
        {
            // Parts are joined in list order: init first, then the segments in playlist order,
            // whatever order they finished in.
            foreach (var (index, _) in parts)
            {
                await using var input = new FileStream(SegmentPath(dir, index), FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous);
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
            }
        }

        var finalPath = filePath;
        if (ffmpeg != null)
        {
            progress.Phase = L.T("MP4'e aktarılıyor");
            var remuxed = partPath + ".mp4";
            var result = await new CommandRunner().RunAsync(ffmpeg,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", partPath, "-c", "copy", "-f", "mp4", remuxed],
                ct, TimeSpan.FromHours(3), null, null, null).ConfigureAwait(false);

            // The remux counts only if ffmpeg reports success and leaves a non-empty file. That
            // file then replaces the joined file under the part name.
            if (result.Success && File.Exists(remuxed) && new FileInfo(remuxed).Length > 0)
            {
                File.Move(remuxed, partPath, true);
            }
            else
            {
                // The remux failed: keep the joined stream as a .ts file instead.
                DownloadRunner.TryDelete(remuxed);
                var folder = Path.GetDirectoryName(filePath);
                // The .ts fallback needs its own free name, because the resolved path was chosen
                // with the .mp4 extension.
                finalPath = DownloadFileNames.Unique(folder, Path.ChangeExtension(Path.GetFileName(filePath), ".ts"),
                    p => _runner.IsTaken(p, item.Url));
                File.Move(partPath, DownloadFileNames.PartPath(finalPath));
                partPath = DownloadFileNames.PartPath(finalPath);
                progress.Note = L.T($"ffmpeg MP4'e aktaramadı; video .ts olarak kaydedildi. ({result.ErrorSummary})");
            }
        }

        var saved = await _runner.FinishAsync(item, finalPath, partPath, progress, ct).ConfigureAwait(false);
        // The part folder and the state file are removed only after the file has been finished, so
        // an earlier failure leaves everything in place for a resume.
        DeleteSegmentDirectory(filePath);
        DownloadRunner.TryDelete(statePath);
        return saved;
    }

    private DownloadSettings CurrentSettings() => _runner.SettingsSnapshot();

    /// <summary>
    /// Zero padding keeps file names in index order, for example index 42 becomes 000042.seg.
    /// </summary>
    private static string SegmentPath(string dir, int index) =>
        Path.Combine(dir, index < 0 ? "init.seg" : index.ToString("D6", CultureInfo.InvariantCulture) + ".seg");

    /// <summary>
    /// The file name stem: the suggested name when there is one, otherwise the
    /// last meaningful part of the playlist path, or "video".
    /// </summary>
    public static string Stem(string suggested, Uri playlistUrl)
    {
        // A suggested name wins; its extension is dropped because the extension comes from the
        // chosen output format.
        if (!string.IsNullOrWhiteSpace(suggested))
            return DownloadFileNames.SplitExtension(DownloadFileNames.Sanitize(suggested, null)).Item1;

        var segments = playlistUrl.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToList();
        // The path is scanned from the end. Names that are empty, generic or all digits are
        // skipped, for example /shows/sea-trip/720/index.m3u8 gives "sea-trip".
        for (var i = segments.Count - 1; i >= 0; i--)
        {
            var name = DownloadFileNames.SplitExtension(segments[i]).Item1;
            if (name.Length > 0 && !GenericNames.Contains(name) && !name.All(char.IsDigit))
                return DownloadFileNames.Sanitize(name, null);
        }
        return "video";
    }

    private async Task<(string Text, Uri FinalUrl)> FetchTextAsync(RequestContext ctx, Uri uri, CancellationToken ct)
    {
        var (response, final) = await DownloadHttp.SendAsync(_client, ctx, uri, null, ct).ConfigureAwait(false);
        using (response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
                throw DownloadHttp.Classify(response);

            // The Content-Length check refuses a large list before it is read. The loop below
            // still enforces the limit when the header is missing or smaller than the real body.
            if (response.Content.Headers.ContentLength > MaxPlaylistBytes)
                throw new DownloadException(L.T("Liste dosyası beklenenden çok büyük."), null);

            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                memory.Write(buffer, 0, read);
                if (memory.Length > MaxPlaylistBytes)
                    throw new DownloadException(L.T("Liste dosyası beklenenden çok büyük."), null);
            }

            // The body is decoded as UTF-8 whatever charset the response declares.
            var text = Encoding.UTF8.GetString(memory.ToArray());
            if (!HlsParser.LooksLikePlaylist(text))
                throw new DownloadException(L.T("Adres bir HLS listesi döndürmedi."), null);
            return (text, final);
        }
    }

    /// <summary>
    /// Copies <paramref name="input"/> to <paramref name="output"/>, skipping
    /// the first <paramref name="skip"/> bytes and stopping after
    /// <paramref name="take"/> bytes when given, honouring the speed limits.
    /// </summary>
    private static async Task<long> CopyAsync(Stream input, Stream output, long skip, long? take,
        TransferOptions options, DownloadProgress progress, StrongBox<long> counted, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(65536);
        long written = 0;
        try
        {
            while (take is null || written < take)
            {
                // The read size is capped by whichever speed limit allows the least, so one read
                // cannot overshoot a limit by a full buffer.
                var size = TokenBucket.ReadSize(new[] { options.Limit, options.GlobalLimit });
                int read;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(options.ReadTimeout);
                    try
                    {
                        read = await input.ReadAsync(buffer.AsMemory(0, size), timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
                    {
                        throw new TransientDownloadException(L.T("Sunucudan bir süredir veri gelmiyor."), null, e);
                    }
                    catch (Exception e) when (e is IOException or HttpRequestException)
                    {
                        throw new TransientDownloadException(L.T($"Bağlantı koptu: {e.Message}"), null, e);
                    }
                }

                if (read == 0)
                    break;

                var offset = 0;
                // Skipped bytes are read and thrown away. For example, with 100 bytes still to
                // skip and 65536 bytes read, 65436 bytes are written starting at offset 100.
                if (skip > 0)
                {
                    var skipped = (int)Math.Min(skip, read);
                    skip -= skipped;
                    offset = skipped;
                }

                var length = read - offset;
                // This stops exactly at take. For example, with take 1000 and 900 bytes already
                // written, at most 100 more bytes go out.
                if (take is { } limit)
                    length = (int)Math.Min(length, limit - written);

                if (length > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(offset, length), ct).ConfigureAwait(false);
                    written += length;
                    counted.Value += length;
                    progress.Add(length);
                }

                // The limits are charged with every byte read, including skipped or unused ones,
                // because all of them crossed the network.
                if (options.Limit is { } own)
                    await own.WaitAsync(read, ct).ConfigureAwait(false);
                if (options.GlobalLimit is { } global)
                    await global.WaitAsync(read, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return written;
    }

    /// <summary>Path segments that say nothing about the video and never make a file name.</summary>
    private static readonly HashSet<string> GenericNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "index", "playlist", "master", "chunklist", "prog_index", "manifest",
        "main", "stream", "media", "video", "hls", "live",
    };
}
