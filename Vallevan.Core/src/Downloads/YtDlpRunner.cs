/*
 * Runs the yt-dlp command-line tool in two ways: an info query that returns parsed JSON metadata
 * and refuses DRM-only or live single-video records, and a download that builds an argument list,
 * streams output lines into a progress tracker and returns the final file path. Both paths first
 * check the URL, may write the browser's cookies to a temporary Netscape cookie file passed with
 * --cookies, and delete that file in a finally block whatever the outcome. Failures prefer the
 * last parsed yt-dlp error line, then a timeout or process summary, and a DRM message becomes a
 * refusal instead of a general download error.
 */
using System.Globalization;
using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Downloads;

/// <summary>
/// yt-dlp'yi çalıştırır. DRM'li ve canlı içerik reddedilir.
/// </summary>
public sealed class YtDlpRunner
{
    private readonly string _ytDlp;
    /// <summary>
    /// When null, BuildDownloadArguments tells the quality and subtitle rules that ffmpeg is
    /// unavailable; --ffmpeg-location is passed only when MediaTools.IsOwnCopy accepts the path.
    /// </summary>
    private readonly string? _ffmpeg;
    private readonly string _tempRoot;

    public static string MissingMessage =>
        L.T("Video indirme bileşeni (yt-dlp) kurulu değil. İndirme Yöneticisi › Ayarlar › Video indirme bileşeni'nden indirebilirsiniz.");

    /// <summary>Bilgi sorgusu ve canlı yayın taraması için zaman aşımı.</summary>
    public TimeSpan InfoTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public YtDlpRunner(string ytDlp, string ffmpeg, string tempRoot)
    {
        _ytDlp = ytDlp;
        _ffmpeg = ffmpeg;
        _tempRoot = tempRoot;
    }

    /// <summary>
    /// --dump-single-json --flat-playlist --no-playlist. Playlist
    /// çözülmez. ffmpeg gerektirmez.
    /// </summary>
    public async Task<object?> FetchAsync(string url, DownloadSecrets secrets, string? referrer,
        string? userAgent, CancellationToken ct)
    {
        Validate(url);

        List<string> args =
        [
            "-J", "--flat-playlist", "--no-playlist", "--no-warnings", "--no-colors"
        ];

        // The prefix plus the first 8 hex characters of a new GUID gives each info query its own
        // cookie file name under the temp root.
        var cookieFile = WriteCookieFile(url, secrets?.Cookies, "bilgi-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            AddRequestArgs(args, referrer, userAgent, cookieFile);
            // Options end here, so the URL that follows is read as a positional argument even if
            // it begins with a dash.
            args.Add("--");
            args.Add(url);

            var result = await new CommandRunner().RunAsync(
                _ytDlp, args, ct, timeout: InfoTimeout).ConfigureAwait(false);

            if (result.Success is false)
            {
                // A yt-dlp error line from stderr wins; without one, a timeout gets its own
                // message and any other failure falls back to the runner's error summary.
                var message = ErrorFrom(result.StdErr)
                    ?? (result.TimedOut ? L.T("yt-dlp zamanında yanıt vermedi.") : result.ErrorSummary);
                if (YtDlpOutput.IsDrmMessage(message))
                    throw new DownloadRefusedException(YtDlpOutput.DrmRefusal);
                throw new DownloadException(L.T($"yt-dlp: {message}"));
            }

            // Only a single VideoInfo record is checked for DRM or live status; any other parsed
            // value is returned unchanged.
            var value = YtDlpJson.Parse(result.StdOut);
            // tek video kaydı → DRM / canlı yayın reddi
            if (value is VideoInfo info)
            {
                if (info.AllDrm) throw new DownloadRefusedException(YtDlpOutput.DrmRefusal);
                // canlı yayın kaydı reddedilir
                if (info.IsLive) throw new DownloadRefusedException(L.T("Bu canlı bir yayın; Vallevan yalnızca tamamlanmış videoları indirir."));
            }
            return value;
        }
        finally
        {
            DownloadRunner.TryDelete(cookieFile);
        }
    }

    /// <summary>
    /// Temp, -o, --print-to-file after_move:filepath, --newline, -P.
    /// Kalite seçici asla URL’den türetilmez.
    /// </summary>
    public List<string> BuildDownloadArguments(
        DownloadItem item, string folder, string tempDir, string pathFile,
        string? cookieFile, long globalLimit)
    {
        // The quality selector comes from the item's stored setting; the output template keeps at
        // most 150 bytes of the title plus the video id in brackets.
        var quality = VideoQualityRules.Parse(item.VideoQuality);
        var ffmpegAvailable = _ffmpeg is not null;
        var args = new List<string>
        {
            "--newline", "--no-colors",
            "--continue",
            "--no-playlist",
            "--no-mtime",
            "--windows-filenames",
            "-P", "home:" + folder,
            "-P", "temp:" + tempDir,
            "-o", "%(title).150B [%(id)s].%(ext)s",
            "--print-to-file", "after_move:filepath", pathFile,
            "-N", Math.Clamp(item.Connections, 1, 8).ToString(CultureInfo.InvariantCulture)
        };

        if (_ffmpeg is not null && MediaTools.IsOwnCopy(_ffmpeg))
            args.AddRange(["--ffmpeg-location", _ffmpeg]);

        // A positive per-item limit overrides the global one: item 0 with global 500000 gives
        // --limit-rate 500000, while both 0 adds no flag.
        var limit = item.SpeedLimit > 0 ? item.SpeedLimit : globalLimit;
        if (limit > 0)
            args.AddRange(["--limit-rate", limit.ToString(CultureInfo.InvariantCulture)]);

        AddRequestArgs(args, item.Referrer, item.UserAgent, cookieFile);
        args.AddRange(VideoQualityRules.Arguments(quality, ffmpegAvailable));
        args.AddRange(VideoQualityRules.SubtitleArguments(item.SubtitleLanguage, ffmpegAvailable));
        args.Add("--");
        args.Add(item.Url);
        return args;
    }

    public string TempDirectory(string itemId) => Path.Combine(_tempRoot, itemId);

    public void DeleteTemp(string itemId)
    {
        var directory = TempDirectory(itemId);
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public async Task<string?> DownloadAsync(
        DownloadItem item, DownloadSecrets secrets, string folder, long globalLimit,
        DownloadProgress progress, CancellationToken ct)
    {
        Validate(item.Url);
        var tempDir = TempDirectory(item.Id);
        // yt-dlp's temp path and the final-path file both live in this per-item directory, which
        // DeleteTemp removes later; the cookie file instead sits directly under the temp root.
        Directory.CreateDirectory(tempDir);

        // son dosya yolu yt-dlp tarafından dosyaya yazılır; stdout/stderr okunur.
        var pathFile = Path.Combine(tempDir, "final-path.txt");
        var errors = new List<string>();
        var tracker = new Tracker(progress);

        var cookieFile = WriteCookieFile(item.Url, secrets?.Cookies, item.Id);
        try
        {
            var args = BuildDownloadArguments(
                item, folder, tempDir, pathFile, cookieFile, globalLimit);

            // No timeout applies to downloads; stdout lines feed the tracker, while stderr lines
            // are pumped only to collect error messages.
            var result = await new CommandRunner().RunAsync(
                _ytDlp, args, ct, timeout: Timeout.InfiniteTimeSpan,
                onStdOut: reader => PumpAsync(reader, errors, tracker),
                onStdErr: reader => PumpAsync(reader, errors, null)).ConfigureAwait(false);

            if (result.Success is false)
            {
                // Unlike the info query, errors already gathered by the pumps are tried before the
                // timeout or summary fallback.
                var message = ErrorFrom(result.StdErr) ?? errors.LastOrDefault()
                    ?? (result.TimedOut ? L.T("yt-dlp zamanında yanıt vermedi.") : result.ErrorSummary);
                if (YtDlpOutput.IsDrmMessage(message))
                    throw new DownloadRefusedException(YtDlpOutput.DrmRefusal);
                throw new DownloadException(L.T($"yt-dlp: {message}"));
            }

            // The path yt-dlp printed after moving the file is preferred; otherwise the last path
            // the tracker saw in Destination, AlreadyDownloaded or post-processing lines is used,
            // which may be null.
            return ReadFinalPath(pathFile) ?? tracker.LastPath;
        }
        finally
        {
            DownloadRunner.TryDelete(cookieFile);
        }
    }

    private static string? ReadFinalPath(string pathFile)
    {
        try
        {
            if (!File.Exists(pathFile)) return null;
            // The last non-empty trimmed line is taken; a missing file or an I/O or access error
            // yields null.
            return File.ReadAllLines(pathFile, Encoding.UTF8)
                .Select(l => l.Trim())
                .LastOrDefault(l => l.Length > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Validate(string url)
    {
        // Only absolute URIs that DownloadHttp.IsSupported accepts pass; anything else throws
        // before any process or file is created.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) is false
            || DownloadHttp.IsSupported(uri) is false)
            throw new DownloadException(L.T("Yalnızca http ve https adresleri indirilebilir."));
    }

    private static void AddRequestArgs(List<string> args, string? referrer,
        string? userAgent, string? cookieFile)
    {
        if (!string.IsNullOrWhiteSpace(referrer))
            args.AddRange(["--referer", referrer]);
        if (!string.IsNullOrWhiteSpace(userAgent))
            args.AddRange(["--user-agent", userAgent]);
        if (cookieFile is not null)
            args.AddRange(["--cookies", cookieFile]);
    }

    /// <summary>
    /// Tarayıcının çerezlerini Netscape çerez dosyasına yazar —
    /// üçüncü taraf motora çerez dosyasıyla devredilir. Çerezler URL’nin
    /// sitesine yazılır. Geçici bir dosyaya yazılır; sonuçta silinir.
    /// </summary>
    public string? WriteCookieFile(string? url, string? cookies, string name)
    {
        // Without cookies or a parsable absolute URL no file is written, and the caller then adds
        // no --cookies argument.
        if (string.IsNullOrWhiteSpace(cookies)
            || Uri.TryCreate(url, UriKind.Absolute, out var uri) is false)
            return null;

        var text = NetscapeCookies(uri.Host, cookies);
        if (text is null) return null;

        Directory.CreateDirectory(_tempRoot);
        var pathFile = Path.Combine(_tempRoot, name + ".cerez.txt");
        // çerezler özeldir; Linux'ta yalnız sahibinin okuyabildiği bir dosyaya
        // yazılır (Windows'ta geçici dizin kullanıcıya özeldir).
        if (OperatingSystem.IsWindows() is false)
        {
            // On non-Windows systems the file is created with owner read/write mode only; both
            // branches write UTF-8 without a byte-order mark.
            using var stream = new FileStream(pathFile, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(text);
            return pathFile;
        }
        File.WriteAllText(pathFile, text, new UTF8Encoding(false));
        return pathFile;
    }

    /// <summary>Çerez satırlarını Netscape biçimine çevirir; hiç çerez yoksa null döner.</summary>
    public static string? NetscapeCookies(string host, string cookies)
    {
        var builder = new StringBuilder("# Netscape HTTP Cookie File\n");
        var count = 0;
        foreach (var pair in cookies.Split(';'))
        {
            var separator = pair.IndexOf('=');
            // A pair with no '=' or starting with '=' (index -1 or 0) is skipped.
            if (separator <= 0) continue;
            var name = pair[..separator].Trim();
            var value = pair[(separator + 1)..].Trim();
            // tab/satır sonu içeren değer çerez dosyasını bozar; böyle çerez atlanır.
            if (name.Length == 0 || name.Contains('\t') || value.Contains('\t')
                || name.Contains('\n') || value.Contains('\n')) continue;
            // Host video.test and pair "a=1" give the line ".video.test TRUE / FALSE 0 a 1" with
            // tabs between fields: domain with one leading dot (any existing dots are trimmed
            // first), subdomains included, path /, not secure-only, expiry 0, name, value.
            builder.Append('.').Append(host.TrimStart('.')).Append("\tTRUE\t/\tFALSE\t0\t")
                .Append(name).Append('\t').Append(value).Append('\n');
            count++;
        }
        return count == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// Every stderr line is parsed and the message of the last Error line is returned, or null if
    /// none exists.
    /// </summary>
    private static string? ErrorFrom(string stderr) =>
        stderr.Split('\n')
              .Select(YtDlpOutput.Parse)
              .OfType<YtDlpLine.Error>()
              .LastOrDefault()?.Message;

    /// <summary>
    /// yt-dlp çıktısından parça parça ilerlemeyi toplar.
    /// </summary>
    private sealed class Tracker(DownloadProgress progress)
    {
        private readonly object _gate = new();
        /// <summary>
        /// Starts at one part until a formats line reports more, such as separate video and audio
        /// streams.
        /// </summary>
        private int _expectedParts = 1;
        private int _partIndex;
        private long _finishedBytes;
        private long _currentTotal;

        public string? LastPath { get; private set; }

        public void Apply(YtDlpLine line)
        {
            // The lock keeps each line's updates to the counters and the shared progress object
            // together.
            lock (_gate)
            {
                switch (line)
                {
                    case YtDlpLine.Formats formats:
                        _expectedParts = Math.Max(1, formats.Count);
                        break;
                    case YtDlpLine.Destination destination:
                        // From the second part on, the previous part's total moves into the
                        // finished bytes; a Progress line before any destination can also leave a
                        // total to carry over.
                        if (_partIndex > 0 || _currentTotal > 0)
                            _finishedBytes += _currentTotal;
                        _partIndex++;
                        _currentTotal = 0;
                        LastPath = destination.Path;
                        progress.Phase = _expectedParts > 1
                            ? L.T($"İndiriliyor ({Math.Min(_partIndex, _expectedParts)}/{_expectedParts})")
                            : L.T("İndiriliyor");
                        // Example with 2 parts: the first destination shows 1/2 and sets 0
                        // finished parts; the second adds the first part's 100 bytes to the
                        // finished count and sets 1 finished part.
                        progress.SetParts(Math.Max(0, _partIndex - 1), _expectedParts);
                        break;
                    case YtDlpLine.AlreadyDownloaded done:
                        LastPath = done.Path;
                        break;
                    case YtDlpLine.Progress p:
                        if (p.TotalBytes is { } total) _currentTotal = total;
                        // Bytes downloaded are estimated from the current part's total and
                        // percent: with 100 bytes already finished, 40 total and 50%, downloaded
                        // becomes 120.
                        var current = (long)(_currentTotal * p.Percent / 100.0);
                        progress.SetDownloaded(_finishedBytes + current);
                        // The overall total is known only for a single part or once the last part
                        // has started; before that it stays null because later part sizes are not
                        // yet reported.
                        progress.Total = _expectedParts <= 1 || _partIndex >= _expectedParts
                            ? _finishedBytes + _currentTotal
                            : null;
                        // birden çok parça varsa parça sayacı da ilerleme satırlarına göre güncellenir.
                        if (_expectedParts > 1)
                            progress.SetParts(
                                Math.Max(0, _partIndex - 1) + (p.Finished ? 1 : 0),
                                _expectedParts);
                        break;
                    case YtDlpLine.PostProcessing post:
                        // The Merger and ExtractAudio steps get their own phase text; any other
                        // step shows a generic one, and a reported path replaces the last path.
                        progress.Phase = post.Step switch
                        {
                            "Merger" => L.T("Görüntü ve ses birleştiriliyor"),
                            "ExtractAudio" => L.T("Ses dönüştürülüyor"),
                            _ => L.T("Son işlemler")
                        };
                        if (post.Path is not null) LastPath = post.Path;
                        break;
                }
            }
        }
    }

    private async Task PumpAsync(StreamReader reader, List<string> errors, Tracker? tracker)
    {
        // Lines are read until end of stream regardless of cancellation; the process run decides
        // when the output ends.
        while (await reader.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
        {
            var parsed = YtDlpOutput.Parse(line);
            if (parsed is YtDlpLine.Error error)
            {
                // Both pumps can add to the shared list at the same time, so additions are locked.
                lock (errors) errors.Add(error.Message);
                continue;
            }
            if (parsed is not null) tracker?.Apply(parsed);
        }
    }
}
