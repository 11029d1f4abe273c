using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>The download queue: one instance owns every transfer, every queue slot and
/// every file name in the user's download folder.</summary>
/// <remarks>
/// Thread model: all mutable state lives behind <see cref="_gate"/> and only simple,
/// bounded work runs under it. The pump task re-checks the queue on every interval and
/// whenever something is kicked; progress counters that change on another thread live in
/// <see cref="DownloadProgress"/>. Events are raised after the gate is released.
/// </remarks>
public sealed class DownloadManager : IAsyncDisposable
{
    /// <summary>How long the hand-off probe may take before it gives up and reports the
    /// server as too slow.</summary>
    public static readonly TimeSpan HandOffProbeTimeout = TimeSpan.FromSeconds(8);

    private readonly DownloadManagerOptions _options;
    private readonly object _gate = new();
    private readonly List<DownloadItem> _items;
    /// <summary>
    /// Keyed by download id. A job stays in this map until Finish runs, so an entry here can belong
    /// to a job that has already been told to stop and is still unwinding.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Cookies and credentials are kept apart from the item, because the item is cloned into
    /// snapshots and saved through the store. They leave this map when the download completes or is
    /// removed.
    /// </summary>
    private readonly Dictionary<string, DownloadSecrets> _secrets = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a file path to the id of the download that claimed it. On Windows paths differ only by
    /// case, so two downloads must not be able to claim "a.zip" and "A.zip" as separate files.
    /// </summary>
    private readonly Dictionary<string, string> _reserved =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Starts at zero and Kick releases it at most once while the count is zero. However many kicks
    /// arrive between passes, the pump wakes only once.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0);
    private readonly CancellationTokenSource _life = new();
    /// <summary>One bucket per running download that has its own limit. Created when the
    /// job starts, dropped when it stops, and re-targeted by <see cref="SetSpeedLimit"/>
    /// while it is running — which is why it has to be findable outside the job.</summary>
    private readonly Dictionary<string, TokenBucket> _limits = new(StringComparer.Ordinal);
    private readonly DownloadStore _store;
    private readonly HttpClient _client;
    private readonly TokenBucket _global;
    /// <summary>
    /// Timestamp taken at construction, so Elapsed measures from when the manager was created.
    /// </summary>
    private readonly long _origin;
    private Task? _pump;
    private bool _dirty;
    private bool _stopping;
    private TimeSpan _lastSave;
    /// <summary>
    /// Ever-increasing order for new items. It starts from the highest loaded Order, so items added
    /// after a restart sort after the ones restored from disk.
    /// </summary>
    private long _nextOrder;

    public DownloadManager(DownloadManagerOptions options)
    {
        _options = options;
        Settings = new DownloadSettingsStore(options.ConfigDir);
        _store = new DownloadStore(options.ConfigDir);
        _items = _store.Load();
        // On an empty list the counter starts at 0, so the first download added gets Order 1.
        _nextOrder = _items.Count == 0 ? 0 : _items.Max(i => i.Order);
        _client = DownloadHttp.CreateClient(options.Handler);
        // The global bucket is shared by every HTTP job, and its Rate follows settings changes
        // through the handler below.
        _global = new TokenBucket(Settings.Current.GlobalSpeedLimit, options.Time);
        _origin = options.Time.GetTimestamp();
        // A download that survived a crash still owns its file name.
        foreach (var item in _items.Where(i => !IsFinished(i.Status) && i.FilePath != null))
            _reserved[item.FilePath!] = item.Id;
        // A settings change re-targets the shared limit at once and kicks the pump. Other
        // settings, such as the schedule or the parallel limit, are then re-read on the next pass
        // instead of waiting out the interval.
        Settings.Changed += s =>
        {
            _global.Rate = s.GlobalSpeedLimit;
            Kick();
        };
    }

    public DownloadSettingsStore Settings { get; }

    /// <summary>Set when the queue file cannot be read at startup, so the operator finds
    /// out instead of seeing an empty list.</summary>
    public string LoadError => _store.LoadError;

    /// <summary>Raised after the queue changed.</summary>
    public event Action? Changed;

    /// <summary>Raised once per successful download, on the thread that finished it.</summary>
    public event Action<DownloadItem>? Completed;

    /// <summary>Raised once per failed download, on the thread that recorded the failure.
    /// A user who chose to stop a transfer gets neither event — that is a decision, not a
    /// failure, and no notification should second-guess it.</summary>
    public event Action<DownloadItem>? Failed;

    /// <summary>Completed, canceled or failed. Branching on this everywhere is how two rules
    /// end up disagreeing about whether a download is "done".</summary>
    public static bool IsFinished(DownloadStatus s) =>
        s is DownloadStatus.Completed or DownloadStatus.Failed or DownloadStatus.Canceled;

    /// <summary>Every download the list holds that is not finished.</summary>
    public int UnfinishedCount { get { lock (_gate) return _items.Count(i => !IsFinished(i.Status)); } }

    /// <summary>How many downloads are running or waiting to run.</summary>
    public int ActiveCount { get { lock (_gate) return _items.Count(i => i.Status is DownloadStatus.Running or DownloadStatus.Queued or DownloadStatus.Scheduled); } }

    /// <summary>Whether anything is still transferring or waiting to.</summary>
    public bool HasActiveWork { get { lock (_gate) return _items.Any(i => i.Status is DownloadStatus.Queued or DownloadStatus.Scheduled or DownloadStatus.Running); } }

    public void Start()
    {
        lock (_gate)
        {
            // Start may be called more than once; only the first call creates the pump.
            if (_pump != null) return;
            _pump = Task.Run(PumpAsync);
        }
    }

    public IReadOnlyList<DownloadSnapshot> Snapshot()
    {
        lock (_gate)
            return _items.OrderBy(i => i.Order).Select(SnapshotOf).ToList();
    }

    public DownloadSnapshot? Get(string id)
    {
        lock (_gate)
        {
            var item = Find(id);
            return item == null ? null : SnapshotOf(item);
        }
    }

    private DownloadSnapshot SnapshotOf(DownloadItem item)
    {
        if (_jobs.TryGetValue(item.Id, out var job))
        {
            // Brings the item's byte count and resolved name up to date before cloning, so the
            // snapshot matches what the job has reported so far.
            Sync(item, job);
            var speed = job.Speed;
            // ETA = remaining bytes / speed. For example, 100 MB total with 40 MB done at 2 MB/s
            // gives 30 s. There is no ETA when the speed is 0 or the total is unknown, or when the
            // bytes done exceed the total.
            var eta = speed > 0 && item.TotalBytes is long total && total >= item.DownloadedBytes
                ? TimeSpan.FromSeconds((total - item.DownloadedBytes) / (double)speed)
                : (TimeSpan?)null;
            return new DownloadSnapshot(item.Clone(), speed, eta, job.Progress.Connections, job.Progress.Phase, job.Progress.Parts);
        }
        return new DownloadSnapshot(item.Clone(), 0, null, 0, null, null);
    }

    private DownloadItem? Find(string id) => _items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Checks whether the file behind this URL can be taken over from the browser. Returns
    /// the reason it cannot, or null when it can.
    /// </summary>
    /// <remarks>
    /// The one thing this may never do is claim a page is a file. A false positive gives
    /// the file to us and not to the browser's download manager, so it changes what the
    /// user saves — while a false negative only hands the file back to the browser, which
    /// will save it itself.
    /// </remarks>
    public async Task<string?> ProbeHandOffAsync(DownloadRequest request, CancellationToken ct)
    {
        // Credentials embedded in the URL are split off first, so only the clean address is parsed
        // and sent.
        var (url, credential) = DownloadHttp.SplitCredentials(request.Url ?? "");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !DownloadHttp.IsSupported(uri))
            return L.T("Geçerli bir http ya da https adresi gerekli.");

        var ask = new RequestContext
        {
            Url = uri,
            Cookies = request.Cookies,
            Referrer = request.Referrer,
            UserAgent = request.UserAgent,
            Credential = credential,
        };

        // Linked to the caller's token, so either the caller or the time limit can end the probe.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(HandOffProbeTimeout);
        try
        {
            using var result = await ProbeResult
                .RunAsync(_client, ask, limit.Token)
                .ConfigureAwait(false);
            return IsUnexpectedPage(result.ContentType, result.ContentDisposition, request.FileName)
                ? L.T("sunucu dosya yerine bir sayfa gönderdi")
                : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The probe ran out of time, not the host.
            return L.T("sunucu zamanında yanıt vermedi");
        }
        catch (DownloadException ex)
        {
            return ex.Message;
        }
        catch (HttpRequestException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Whether an answer is recognisably a page someone sent instead of the file.</summary>
    /// <remarks>
    /// Only a page the name could not have promised trips this. An <c>attachment</c>
    /// disposition, or a file name with a page's own extension (.html, .mht, ...), says a
    /// page is what was asked for.
    /// </remarks>
    public static bool IsUnexpectedPage(string? contentType, string? contentDisposition, string? fileName)
    {
        // Parameters after ';', such as charset, are dropped before comparing. A missing content
        // type leaves media null, which is not a page.
        var media = contentType?.Split(';')[0].Trim();
        if (!string.Equals(media, "text/html", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(media, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
            return false;

        if (contentDisposition?.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase) == true)
            return false;

        // With no name, the extension is empty and so does not match a page extension. An HTML
        // answer with no name therefore counts as an unexpected page.
        var extension = Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
        return extension is not ("htm" or "html" or "xhtml" or "mht" or "mhtml");
    }

    public DownloadItem Add(DownloadRequest request)
    {
        var (url, credential) = DownloadHttp.SplitCredentials(request.Url ?? "");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !DownloadHttp.IsSupported(uri))
            throw new ArgumentException(L.T("Geçerli bir http ya da https adresi girin."));

        // A relative folder would be resolved against the process's working directory, so only
        // fully qualified paths are accepted.
        if (request.Folder != null && !Path.IsPathFullyQualified(request.Folder))
            throw new ArgumentException(L.T("Klasör tam bir yol olmalı."));

        var settings = Settings.Current;

        // A playlist is not a file, even though it answers like one.
        var kind = request.IsPage ? DownloadKind.Video : HlsParser.IsHlsUrl(uri) ? DownloadKind.Hls : DownloadKind.Http;

        DownloadItem item;
        lock (_gate)
        {
            // Asking twice for the same file must resume the first answer, not race the
            // same .part file from two streams.
            var live = _items.FirstOrDefault(i => !IsFinished(i.Status)
                && i.Url == uri.AbsoluteUri && i.Kind == kind);
            // A duplicate needs the same absolute URL and the same kind. The same URL asked for as
            // a page and as a file gives two separate downloads.
            if (live != null)
            {
                // A fresh ticket may carry a login the first one did not.
                if (request.Cookies != null || credential != null)
                    _secrets[live.Id] = new DownloadSecrets(request.Cookies, credential);
                // A clone is returned so callers cannot change the queued item outside the gate.
                return live.Clone();
            }

            // The id is 6 random bytes in lowercase hex, 12 characters. It also names the
            // download's temp directory under TempDir.
            item = new DownloadItem
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                Url = uri.AbsoluteUri,
                Kind = kind,
                SuggestedFileName = string.IsNullOrWhiteSpace(request.FileName)
                    ? null : DownloadFileNames.Sanitize(request.FileName), // a name offered by the page
                Folder = request.Folder,
                TotalBytes = request.Size is > 0 ? request.Size : null,
                Priority = request.Priority,
                Scheduled = request.Scheduled ?? false,
                Connections = Math.Clamp(request.Connections ?? settings.Connections, 1, DownloadSettings.MaxConnectionCount),
                SpeedLimit = Math.Max(0, request.SpeedLimit),
                Sha256 = string.IsNullOrWhiteSpace(request.Sha256) ? null : DownloadRunner.NormalizeHash(request.Sha256),
                Referrer = string.IsNullOrWhiteSpace(request.Referrer) ? null : request.Referrer,
                UserAgent = string.IsNullOrWhiteSpace(request.UserAgent) ? null : request.UserAgent,
                RemuxToMp4 = request.RemuxToMp4 ?? settings.HlsRemuxToMp4,
                VideoQuality = kind == DownloadKind.Video
                    ? VideoQualityRules.Key(VideoQualityRules.Parse(request.VideoQuality ?? settings.VideoQuality)) : null,
                SubtitleLanguage = kind == DownloadKind.Video ? request.SubtitleLanguage : null,
                Title = request.Title,
                Source = request.Source,
                AddedAt = _options.Time.GetUtcNow(),
                Order = ++_nextOrder,
            };
            // A paused start skips the queue rules. Otherwise the schedule and current local time
            // decide between Queued and Scheduled.
            item.Status = request.StartPaused
                ? DownloadStatus.Paused
                : QueueRules.WaitingStatus(item, settings, LocalTime());
            _items.Add(item);
            if (request.Cookies != null || credential != null)
                _secrets[item.Id] = new DownloadSecrets(request.Cookies, credential);
            _dirty = true;
        }
        // Events and the kick come after the lock is released, so handlers can call back into the
        // manager.
        OnChanged();
        Kick();
        return item.Clone();
    }

    public bool Pause(string id)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null || IsFinished(item.Status) || item.Status == DownloadStatus.Paused) return false;
            // A running job is only asked to stop here. Its status becomes Paused in Finish once
            // the transfer has actually unwound.
            if (_jobs.TryGetValue(id, out var job))
                Stop(job, StopReason.Pause);
            else
                item.Status = DownloadStatus.Paused;
            _dirty = true;
        }
        OnChanged();
        return true;
    }

    public bool Resume(string id)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null || item.Status is DownloadStatus.Running or DownloadStatus.Completed) return false;
            item.Scheduled = false; // manual resume beats the schedule
            if (_jobs.TryGetValue(id, out var job))
            {
                // A cancel in progress cannot be undone; the job will delete its files.
                if (job.Reason == StopReason.Cancel) return false;
                // The stop is still unwinding — the job has to finish that stop before it can
                // start again. Let it, then start again.
                job.RequeueAfterStop = true;
                _dirty = true;
                return true;
            }
            // Failed, Canceled, Paused and Scheduled downloads all come back as Queued, and the
            // old error is cleared.
            item.Status = DownloadStatus.Queued;
            item.Error = null;
            _dirty = true;
        }
        OnChanged();
        Kick();
        return true;
    }

    public bool Cancel(string id)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null || IsFinished(item.Status)) return false;
            if (_jobs.TryGetValue(id, out var job))
            {
                // Deleting the files and setting Canceled happen in Finish, after the transfer has
                // stopped writing. Deleting now would race the open .part file.
                Stop(job, StopReason.Cancel);
            }
            else
            {
                DeleteTemporaryFiles(item);
                item.Status = DownloadStatus.Canceled;
                item.DownloadedBytes = 0;
                Release(item.Id);
            }
            _dirty = true;
        }
        OnChanged();
        return true;
    }

    /// <summary>Removes the entry; keeps the file on disk.</summary>
    public bool Remove(string id)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null) return false;
            // A running job is cancelled, and Finish, finding no item, deletes its temp files
            // using the path the job resolved.
            if (_jobs.TryGetValue(id, out var job))
                Stop(job, StopReason.Cancel);
            else if (!IsFinished(item.Status))
                DeleteTemporaryFiles(item);
            _items.Remove(item);
            _secrets.Remove(id);
            Release(id);
            _dirty = true;
        }
        OnChanged();
        return true;
    }

    public int ClearFinished()
    {
        int removed;
        lock (_gate)
        {
            // Reservations are not released here. Finished downloads already released theirs in
            // Finish or Cancel.
            removed = _items.RemoveAll(i => IsFinished(i.Status));
            if (removed > 0) _dirty = true;
        }
        if (removed > 0) OnChanged();
        return removed;
    }

    public bool SetPriority(string id, DownloadPriority priority)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null) return false;
            item.Priority = priority;
            _dirty = true;
        }
        OnChanged();
        Kick();
        return true;
    }

    public bool SetSpeedLimit(string id, long bytesPerSecond)
    {
        lock (_gate)
        {
            var item = Find(id);
            if (item == null) return false;
            item.SpeedLimit = Math.Max(0, bytesPerSecond);
            // The transfer that was already running had its limit read once, when its
            // stream was created. Carrying on until it happens to reconnect would make
            // "set the limit" quietly a statement about the next connection.
            if (_limits.TryGetValue(id, out var limit))
                limit.Rate = item.SpeedLimit;
            _dirty = true;
        }
        OnChanged();
        return true;
    }

    public int PauseAll()
    {
        List<string> ids;
        lock (_gate)
            ids = _items.Where(i => i.Status is DownloadStatus.Running or DownloadStatus.Queued or DownloadStatus.Scheduled).Select(i => i.Id).ToList();
        return ids.Count(Pause);
    }

    public int ResumeAll()
    {
        List<string> ids;
        lock (_gate)
            ids = _items.Where(i => i.Status is DownloadStatus.Paused or DownloadStatus.Failed).Select(i => i.Id).ToList();
        return ids.Count(Resume);
    }

    public async Task StopAsync()
    {
        List<Task> tasks;
        lock (_gate)
        {
            _stopping = true;
            foreach (var job in _jobs.Values) Stop(job, StopReason.Shutdown);
            // Jobs whose Task is not yet assigned are skipped by OfType.
            tasks = _jobs.Values.Select(j => j.Task).OfType<Task>().ToList();
        }
        try
        {
            // Waits at most 15 s for jobs to unwind. After that, shutdown goes on with whatever
            // jobs are still running.
            await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A job that ignores cancellation must not hold the host hostage. Nothing gets
            // deleted.
        }
        // The pump is cancelled only after the jobs have been waited for, so Finish can still kick
        // it while they wind down.
        _life.Cancel();
        if (_pump != null)
        {
            try { await _pump.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        // A final save, regardless of the dirty flag or the 2 s throttle.
        lock (_gate) Save();
    }

    public async ValueTask DisposeAsync()
    {
        // DisposeAsync after StopAsync does not stop a second time.
        if (!_life.IsCancellationRequested)
            await StopAsync().ConfigureAwait(false);
        _client.Dispose();
        _life.Dispose();
    }

    /// <summary>Resolves a page address into the options it contains.</summary>
    public Task<object> FetchVideoInfoAsync(string url, CancellationToken ct)
    {
        var yt = _options.FindYtDlp();
        if (yt == null) throw new DownloadException(YtDlpRunner.MissingMessage);
        var (clean, _) = DownloadHttp.SplitCredentials(url);
        return new YtDlpRunner(yt, _options.FindFfmpeg(), _options.TempDir).FetchAsync(clean, null, null, null, ct);
    }

    /// <summary>Exposed so other parts can send through the same HttpClient the downloads
    /// use.</summary>
    public HttpClient HttpClient => _client;

    private void Kick()
    {
        // CurrentCount is read and then Release is called without a lock. A race can add one extra
        // count, which only causes one extra pass.
        if (_kick.CurrentCount == 0) _kick.Release();
    }

    private async Task PumpAsync()
    {
        var token = _life.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Only I/O, access and invalid-operation errors are swallowed; any other exception
                // ends the pump task.
                Tick();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Keep the queue alive; a single bad pass must not end the session.
            }
            try
            {
                // Wakes on a kick or after PumpInterval, whichever comes first.
                await _kick.WaitAsync(_options.PumpInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private TimeOnly LocalTime() => TimeOnly.FromDateTime(_options.Time.GetLocalNow().DateTime);

    private TimeSpan Elapsed => _options.Time.GetElapsedTime(_origin);

    private void Tick()
    {
        var changed = false;
        lock (_gate)
        {
            var settings = Settings.Current;
            var now = LocalTime();
            var elapsed = Elapsed;

            // 1. Observe transfers: bytes, speed, retry notes.
            foreach (var (id, job) in _jobs)
            {
                var item = Find(id);
                if (item == null) continue;
                var before = item.DownloadedBytes;
                Sync(item, job);
                // Speed is measured over a sliding window of about 4 s. At least two samples are
                // always kept, so there is always a span to measure over.
                job.Samples.Enqueue((elapsed, item.DownloadedBytes));
                while (job.Samples.Count > 2 && elapsed - job.Samples.Peek().At > TimeSpan.FromSeconds(4))
                    job.Samples.Dequeue();
                var oldest = job.Samples.Peek();
                var seconds = (elapsed - oldest.At).TotalSeconds;
                // Speed is recomputed only when the window spans more than 0.4 s; otherwise the
                // last value stays. For example, 8 MB gained over 4 s gives 2 MB/s. A negative
                // result, from the byte count going down, is clamped to 0.
                job.Speed = seconds > 0.4 ? Math.Max(0, (long)((item.DownloadedBytes - oldest.Bytes) / seconds)) : job.Speed;
                if (item.DownloadedBytes != before) changed = true;
            }

            // 2. Enforce the plan: stop what has left the window, start what fits.
            foreach (var item in QueueRules.ToStop(_items, settings, now))
                if (_jobs.TryGetValue(item.Id, out var job) && job.Reason == StopReason.None)
                {
                    Stop(job, StopReason.Schedule);
                    changed = true;
                }

            foreach (var item in _items.Where(i => i.Status is DownloadStatus.Queued or DownloadStatus.Scheduled))
            {
                var wanted = QueueRules.WaitingStatus(item, settings, now);
                if (wanted != item.Status)
                {
                    item.Status = wanted;
                    changed = true;
                    _dirty = true;
                }
            }

            // A download whose job is still unwinding holds its slot, so it must read as
            // running here — otherwise it would not count against the limit and one more
            // would start while it is stopping.
            var occupied = _items.Where(i => i.Status != DownloadStatus.Running && _jobs.ContainsKey(i.Id)).ToList();
            var snapshot = _items.Select(i => occupied.Contains(i)
                ? new DownloadItem { Id = i.Id, Status = DownloadStatus.Running } : i);
            foreach (var item in QueueRules.ToStart(snapshot, settings, now))
            {
                if (_stopping || _jobs.ContainsKey(item.Id)) continue;
                StartJob(item, settings);
                changed = true;
            }

            // 3. Persist. Progress is precious; a crash loses it only if we go this long
            //    without noticing.
            if (_dirty && elapsed - _lastSave > TimeSpan.FromSeconds(2))
            {
                Save();
                _lastSave = elapsed;
            }
            else if (_jobs.Count > 0 && elapsed - _lastSave > TimeSpan.FromSeconds(5))
            {
                Save();
                _lastSave = elapsed;
            }
        }
        if (changed) OnChanged();
    }

    private void StartJob(DownloadItem item, DownloadSettings settings)
    {
        var progress = new DownloadProgress();
        progress.SetDownloaded(item.DownloadedBytes);
        progress.Total = item.TotalBytes;

        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        var job = new Job(progress, cts);
        // The job is registered before its task starts, so Finish can always find and remove it.
        _jobs[item.Id] = job;

        item.Status = DownloadStatus.Running;
        item.Error = null;
        _dirty = true;

        // The runner works on a clone, so its changes reach the real item only through Sync under
        // the gate.
        var copy = item.Clone();
        var secrets = _secrets.GetValueOrDefault(item.Id) ?? DownloadSecrets.None;
        var limit = new TokenBucket(item.SpeedLimit, _options.Time);
        _limits[item.Id] = limit;
        // Settings are captured when the job starts; the video path uses them to choose its
        // folder.
        job.Task = Task.Run(() => RunJobAsync(copy, secrets, settings, job, limit));
    }

    private async Task RunJobAsync(DownloadItem item, DownloadSecrets secrets,
        DownloadSettings settings, Job job, TokenBucket limit)
    {
        string? path = null;
        Exception? error = null;
        try
        {
            if (item.Kind == DownloadKind.Video)
            {
                var yt = _options.FindYtDlp() ?? throw new DownloadException(YtDlpRunner.MissingMessage);
                // The folder depends on the extension the video will get, so it is worked
                // out from the quality and the settings the job started with.
                var quality = VideoQualityRules.Parse(item.VideoQuality ?? settings.VideoQuality);
                var folder = DownloadCategories.FolderFor(
                    "video" + VideoQualityRules.ExpectedExtension(quality), item.Folder, settings,
                    _options.DefaultDownloadsFolder());
                job.Progress.Kind = DownloadKind.Video;
                path = await new YtDlpRunner(yt, _options.FindFfmpeg(), _options.TempDir)
                    .DownloadAsync(item, secrets, folder, settings.GlobalSpeedLimit, job.Progress, job.Cts.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                path = await new DownloadRunner(_client, () => Settings.Current, _options.DefaultDownloadsFolder(),
                        p => !TryReserve(p, item.Id))
                {
                    GlobalLimit = _global,
                    TransferOverrides = _options.TransferOverrides,
                }.RunAsync(item, secrets, job.Progress, job.Cts.Token, limit).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Finish always runs, whether the transfer succeeded, failed or was cancelled, so the job
        // is always removed from _jobs and _limits.
        Finish(item.Id, job, path, error);
    }

    private void Finish(string id, Job job, string? path, Exception? error)
    {
        DownloadItem? completed = null;
        DownloadItem? failed = null;
        lock (_gate)
        {
            // The job and its bucket are dropped first, so the next pass counts this slot as free.
            _jobs.Remove(id);
            _limits.Remove(id);
            job.Cts.Dispose();
            var item = Find(id);
            if (item == null)
            {
                // The item was removed during a cancel; the path comes from the job's progress.
                if (job.Reason == StopReason.Cancel) DeleteTemporaryFiles(job.Progress.Resolved.FilePath, id, DownloadKind.Http);
                Release(id);
            }
            else
            {
                Sync(item, job);
                // Success needs both a path and no error.
                if (path != null && error == null)
                {
                    item.Status = DownloadStatus.Completed;
                    item.FilePath = path;
                    item.FileName = Path.GetFileName(path);
                    // Size is taken from the finished file when it exists, overriding any counts
                    // that were reported along the way.
                    if (File.Exists(path)) item.TotalBytes = item.DownloadedBytes = new FileInfo(path).Length;
                    item.CompletedAt = _options.Time.GetUtcNow();
                    item.Error = null;
                    Release(id);
                    _secrets.Remove(id);
                    completed = item.Clone();
                }
                else if (error is OperationCanceledException && job.Reason != StopReason.None)
                {
                    switch (job.Reason)
                    {
                        case StopReason.Cancel:
                            DeleteTemporaryFiles(item);
                            item.Status = DownloadStatus.Canceled;
                            item.DownloadedBytes = 0;
                            Release(id);
                            break;
                        case StopReason.Pause:
                            item.Status = job.RequeueAfterStop ? DownloadStatus.Queued : DownloadStatus.Paused;
                            break;
                        case StopReason.Schedule:
                            item.Status = job.RequeueAfterStop ? DownloadStatus.Queued : DownloadStatus.Scheduled;
                            break;
                        default:
                            // A Shutdown stop becomes Queued, so the download runs again after
                            // restart.
                            item.Status = DownloadStatus.Queued;
                            break;
                    }
                }
                else
                {
                    item.Status = DownloadStatus.Failed;
                    item.Error = Describe(error);
                    // The file arrived and only its check failed: name it, so the row's
                    // "Open folder" finds what the user is left holding instead of a .part
                    // the message never mentions.
                    if (error is HashMismatchException mismatch)
                    {
                        item.FilePath = mismatch.FilePath;
                        item.FileName = Path.GetFileName(mismatch.FilePath);
                    }
                    failed = item.Clone();
                }
                // History is trimmed only when an item finishes.
                TrimHistory();
            }
            _dirty = true;
        }
        OnChanged();
        Kick();
        // Completion and failure events are raised after OnChanged and outside the gate.
        if (completed != null) Completed?.Invoke(completed);
        if (failed != null) Failed?.Invoke(failed);
    }

    /// <summary>The message a failed download shows. A DownloadException already carries
    /// localized text, but a plain OperationCanceledException states nothing and its
    /// default text is .NET's fixed English, so this is where a user who did not ask to
    /// stop learns it stopped.</summary>
    private static string Describe(Exception? error) => error switch
    {
        null => L.T("İndirme yarım kaldı."),
        DownloadException e => e.Message,
        OperationCanceledException => L.T("İndirme durduruldu."),
        IOException ex => L.T($"Dosyaya yazılamadı: {ex.Message}"),
        UnauthorizedAccessException ex => L.T($"Klasöre yazma izni yok: {ex.Message}"),
        HttpRequestException ex => L.T($"Sunucuya bağlanılamadı: {ex.Message}"),
        _ => L.T($"İndirme başarısız: {error.Message}"),
    };

    private static void Sync(DownloadItem item, Job job)
    {
        var p = job.Progress;
        // The byte count never goes below 0.
        item.DownloadedBytes = Math.Max(0, p.Downloaded);
        if (p.Total is long total)
            item.TotalBytes = total;
        else if (p.Kind is DownloadKind.Hls or DownloadKind.Video && p.Downloaded > 0)
            // Live playlists and unmeasured streams have no length — showing the one
            // from the first playlist read would be a wrong percentage forever.
            item.TotalBytes = null;
        var (path, name, category) = p.Resolved;
        if (path != null) item.FilePath = path;
        if (name != null) item.FileName = name;
        if (category != null) item.Category = category;
        if (p.Note is { } note) item.Note = note;
        if (p.Resumable is { } resumable) item.Resumable = resumable;
        if (p.Kind is { } kind) item.Kind = kind;
        if (p.Title is { } title) item.Title = title;
    }

    private void Stop(Job job, StopReason reason)
    {
        // The first reason sticks, except that Cancel always overrides.
        if (job.Reason == StopReason.None || reason == StopReason.Cancel)
            job.Reason = reason;
        // Finish may already have disposed the token source.
        try { job.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void DeleteTemporaryFiles(DownloadItem item)
        => DeleteTemporaryFiles(item.FilePath, item.Id, item.Kind);

    /// <summary>What is left on disk when a download is cancelled. The name is passed in
    /// rather than read off the item so that a download already removed from the list
    /// still has its files removed.</summary>
    private void DeleteTemporaryFiles(string? filePath, string id, DownloadKind kind = DownloadKind.Http)
    {
        if (filePath != null)
            DownloadRunner.DeletePartFiles(filePath);
        // A directory already cleaned up has nothing to delete.
        var dir = Path.Combine(_options.TempDir, id);
        if (Directory.Exists(dir))
        {
            try { Directory.Delete(dir, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Claims a path for a download, dropping the download's earlier claims.
    /// Fails when another download already holds the path.</summary>
    private bool TryReserve(string path, string id)
    {
        lock (_gate)
        {
            // The same download re-claiming its own path succeeds.
            if (_reserved.TryGetValue(path, out var holder) && holder != id)
                return false;
            // One download holds one name — it was not asking to be duplicated.
            foreach (var stale in _reserved.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
                _reserved.Remove(stale);
            _reserved[path] = id;
            return true;
        }
    }

    private void Release(string id)
    {
        // Caller must hold _gate.
        foreach (var path in _reserved.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
            _reserved.Remove(path);
    }

    private void TrimHistory()
    {
        var limit = Settings.Current.HistoryLimit;
        var finished = _items.Where(i => IsFinished(i.Status))
            .OrderBy(i => i.CompletedAt ?? i.AddedAt).ToList();
        // The oldest finished items go first, keeping HistoryLimit of them. For example, with 105
        // finished and a limit of 100, the oldest 5 are removed.
        for (var i = 0; i < finished.Count - limit; i++)
            _items.Remove(finished[i]);
    }

    private void Save()
    {
        // Clones are saved so the store never holds live items.
        _store.Save(_items.Select(i => i.Clone()));
        _dirty = false;
    }

    private void OnChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (InvalidOperationException)
        {
            // A handler racing teardown must not crash the worker.
        }
    }

    /// <summary>Why a job's cancellation is running. The first recorded reason counts,
    /// except Cancel, which always wins: deleting because the user cancelled must not turn
    /// into "paused" because the same job was also told to stop for a pause, the schedule
    /// or shutdown.</summary>
    private enum StopReason { None, Pause, Cancel, Schedule, Shutdown }

    private sealed class Job(DownloadProgress progress, CancellationTokenSource cts)
    {
        public DownloadProgress Progress { get; } = progress;
        public CancellationTokenSource Cts { get; } = cts;
        public StopReason Reason { get; set; }
        public bool RequeueAfterStop { get; set; }
        public Task? Task { get; set; }
        public Queue<(TimeSpan At, long Bytes)> Samples { get; } = [];
        public long Speed { get; set; }
    }
}
