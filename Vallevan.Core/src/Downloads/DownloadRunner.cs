using System.Net.Http;
using System.Security.Cryptography;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Bir kalemi sonuca götürür: sunucuyu yoklayıp adı ve yolu kurar, yarım kalan
/// parçanın sürdürülüp sürdürülemeyeceğine karar verip indirmeyi başlatır, denetim
/// toplamını kontrol eder ve dosyayı yerleştirir.
/// </summary>
public sealed class DownloadRunner(
    HttpClient client, Func<DownloadSettings> settings, string defaultDownloads,
    Func<string, bool>? takenByOthers = null)
{
    private readonly HttpClient _client = client;
    private readonly Func<DownloadSettings> _settings = settings;
    private readonly string _defaultDownloads = defaultDownloads;
    private readonly Func<string, bool> _takenByOthers = takenByOthers ?? (static _ => false);

    /// <summary>Bütün indirmeler arasında paylaşılan hız sınırı.</summary>
    public TokenBucket? GlobalLimit { get; init; }

    internal DownloadSettings SettingsSnapshot() => _settings();

    /// <summary>
    /// Kalemden türetilen aktarım seçeneklerinin temel aldığı değerler.
    /// </summary>
    public TransferOptions? TransferOverrides { get; init; }

    /// <summary>
    /// Kalemi indirir ve yerleştirilen dosyanın yolunu döndürür. Aktarım sırasında
    /// uzak kaynak değişirse yarım veri atılıp en çok bir kez baştan başlanır.
    /// </summary>
    public async Task<string> RunAsync(
        DownloadItem item, DownloadSecrets secrets, DownloadProgress progress,
        CancellationToken ct, TokenBucket? limit = null)
    {
        var settings = _settings();
        var ctx = RequestContext.From(item, secrets);
        // Only http and https are accepted, and this is checked before any probe or HLS hand-off.
        if (!DownloadHttp.IsSupported(ctx.Url))
            throw new DownloadException(L.T("Yalnızca http ve https adresleri indirilebilir."));
        var options = Options(item, settings, limit);

        // Kalem ya da adres HLS ise doğrudan parçalı indiriciye devredilir.
        if (item.Kind == DownloadKind.Hls || HlsParser.IsHlsUrl(ctx.Url))
        {
            progress.Kind = DownloadKind.Hls;
            return await new HlsDownloader(_client, this)
                .RunAsync(item, ctx, ctx.Url, options, progress, ct)
                .ConfigureAwait(false);
        }

        // One restart after a remote change at most; a second change inside the transfer
        // propagates to the caller.
        const int MaxRestarts = 1;
        var restart = 0;
        while (true)
        {
            progress.Phase = L.T("Bağlanıyor");
            // The probe retries at most three times even when settings allow more, so a dead
            // server fails fast.
            using var probe = await WithRetriesAsync(
                () => ProbeResult.RunAsync(_client, ctx, ct), Math.Min(3, options.MaxRetries),
                ct).ConfigureAwait(false);
            // Later requests use the address after redirects.
            ctx.FinalUrl = probe.FinalUrl;

            // Uzantısı olmayan adres de içerik türüyle HLS çıkabiliyor.
            if (HlsParser.IsHlsContentType(probe.ContentType))
            {
                progress.Kind = DownloadKind.Hls;
                return await new HlsDownloader(_client, this)
                    .RunAsync(item, ctx, probe.FinalUrl, options, progress, ct)
                    .ConfigureAwait(false);
            }

            var name = DownloadFileNames.Choose(item.SuggestedFileName, probe.ContentDisposition,
                PreferredNameUrl(ctx.Url, probe.FinalUrl), probe.ContentType);
            var path = ResolvePath(item, name, settings, progress);

            var partPath = DownloadFileNames.PartPath(path);
            // A state record counts only when the .part file still exists; an orphan record alone
            // does not trigger a resume.
            var state = File.Exists(partPath) ? PartState.Load(DownloadFileNames.StatePath(path)) : null;
            if (state != null && state.Url != item.Url)
                state = null; // aynı klasörde aynı dosya adı, başka kaynak

            if (state != null)
            {
                // Resume is checked against the fresh probe (for example size or validators); on
                // failure the old data and record are dropped.
                var (canResume, reason) = ResumeValidator.Check(state, probe);
                if (!canResume)
                {
                    // Eski veriyle yeni dosya birleştirilemez; baştan.
                    DeletePartFiles(path);
                    progress.Note = reason;
                    state = null;
                }
            }
            state ??= new PartState
            {
                Kind = DownloadKind.Http, Url = item.Url, TotalBytes = probe.TotalBytes,
                ETag = probe.ETag, LastModified = probe.LastModified,
                AcceptsRanges = probe.AcceptsRanges,
            };
            // Yönlendirmeden sonraki son adres kaydedilir.
            state.FinalUrl = probe.FinalUrl.AbsoluteUri;
            // Total may be null when the server sends no size; the view must handle an unknown
            // total.
            progress.Total = probe.TotalBytes;
            progress.Resumable = probe.AcceptsRanges;
            if (!probe.AcceptsRanges)
                progress.Note ??= L.T("Sunucu bölümlü indirmeyi desteklemiyor; tek bağlantıyla indiriliyor.");
            else if (probe.TotalBytes is null)
                progress.Note ??= L.T("Sunucu boyutu bildirmiyor; tek bağlantıyla indiriliyor.");
            progress.Phase = L.T("İndiriliyor");
            try
            {
                await HttpTransfer.RunAsync(_client, ctx, probe, state, path, options, progress, ct)
                    .ConfigureAwait(false);
            }
            catch (RemoteChangedException ex) when (restart < MaxRestarts)
            {
                // Aktarım sırasında uzak dosya değişti: yarım veri yeni dosyayla
                // birleştirilemez. Eski veriyi at, sayacı sıfırla ve bir kez baştan dene.
                DeletePartFiles(path);
                progress.Note = ex.Message;
                // The counter is reset together with the deleted data, so progress does not count
                // bytes twice after the restart.
                progress.SetDownloaded(0);
                restart++;
                continue;
            }
            // The part path is derived again from the same path, so it matches the file
            // HttpTransfer wrote.
            return await FinishAsync(item, path, DownloadFileNames.PartPath(path), progress, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Connections are clamped to 1..16 whatever the item asks for. A per-call limit wins over the
    /// item's own limit, and an item limit of 0 or less means no per-item bucket.
    /// </summary>
    internal TransferOptions Options(DownloadItem item, DownloadSettings settings, TokenBucket? limit = null) =>
        (TransferOverrides ?? new TransferOptions()) with
        {
            Connections = Math.Clamp(item.Connections, 1, DownloadSettings.MaxConnectionCount),
            MaxRetries = settings.MaxRetries,
            Limit = limit ?? (item.SpeedLimit > 0 ? new TokenBucket(item.SpeedLimit) : null),
            GlobalLimit = GlobalLimit,
        };

    // Özgün adresin uzantılı bir dosya adı varsa ad ondan, yoksa son adresten alınır.
    private static Uri PreferredNameUrl(Uri original, Uri final) =>
        DownloadFileNames.FromUrl(original) is { } name && Path.HasExtension(name)
            ? original
            : final;

    /// <summary>
    /// Hedef yolu belirler. Başka indirmelerin ayırdığı yollar da dolu sayılır:
    /// eş zamanlı indirmeler aynı hedefi seçip biri diğerinin bölümlü dosyasını silemesin.
    /// </summary>
    /// <remarks>
    /// Kaydedilmiş yol bir dizin değilse ve yarım parçası duruyor ya da dosya henüz
    /// yoksa o kullanılır; aksi hâlde klasör ve tür bu anda yeniden hesaplanır.
    /// </remarks>
    internal string ResolvePath(DownloadItem item, string name, DownloadSettings settings,
                                DownloadProgress progress)
    {
        // A saved path is reused while its .part exists or nothing has been written there yet, so
        // a resume keeps its target. If a finished file already sits there, a fresh unique name is
        // picked instead.
        if (item.FilePath is { } saved && !Directory.Exists(saved) &&
            (File.Exists(DownloadFileNames.PartPath(saved)) || !File.Exists(saved)))
        {
            progress.SetResolved(saved, DownloadCategories.KeyFor(Path.GetFileName(saved), settings));
            return saved;
        }
        var folder = DownloadCategories.FolderFor(name, item.Folder, settings, _defaultDownloads);
        Directory.CreateDirectory(folder);
        var path = DownloadFileNames.Unique(folder, name, p => IsTaken(p, item.Url));
        progress.SetResolved(path, DownloadCategories.KeyFor(name, settings));
        return path;
    }

    /// <summary>
    /// A .part file or segment directory owned by the same URL does not block the path, which lets
    /// this download resume its own leftovers.
    /// </summary>
    internal bool IsTaken(string path, string url) =>
        File.Exists(path) || Directory.Exists(path) || _takenByOthers(path) ||
        (File.Exists(DownloadFileNames.PartPath(path)) && !PartState.BelongsTo(path, url)) ||

        // Başka bir kaynağa ait parça dizini de yolu dolu sayar.
        (Directory.Exists(HlsDownloader.SegmentDirectory(path)) && !PartState.BelongsTo(path, url));

    /// <summary>
    /// Denetim toplamını doğrular, yarım dosyayı son adına taşır ve kancayı çağırır.
    /// Toplam tutmasa da dosya yerleştirilir; hata bundan sonra bildirilir.
    /// </summary>
    internal async Task<string> FinishAsync(DownloadItem item, string path, string partPath,
                                            DownloadProgress progress, CancellationToken ct)
    {
        // The hash is checked before the move, but a mismatch is only thrown after placement, so
        // the file is never lost.
        string? error = null;
        if (!string.IsNullOrWhiteSpace(item.Sha256))
        {
            progress.Phase = L.T("Doğrulanıyor");
            var expected = NormalizeHash(item.Sha256);
            var actual = await Sha256Async(partPath, ct).ConfigureAwait(false);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                error = L.T($"SHA-256 tutmuyor: beklenen {expected}, inen dosyanınki {actual}. " +
                            $"Dosya silinmedi; açmadan önce kaynağını denetleyin.");
        }

        // Hedefte bu arada bir dosya ya da dizin belirdiyse aynı klasörde boş bir ad seçilir.
        var destination = path;
        // If the target appeared meanwhile it is not overwritten, because File.Move without
        // overwrite would throw; a free sibling name is chosen instead.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            var dir = Path.GetDirectoryName(path)!;
            var baseName = Path.GetFileName(path);
            destination = DownloadFileNames.Unique(dir, baseName,
                p => File.Exists(p) || Directory.Exists(p) || _takenByOthers(p));
        }
        File.Move(partPath, destination);
        // The state record is keyed by the originally chosen path, not by the final destination.
        TryDelete(DownloadFileNames.StatePath(path));
        progress.SetResolved(destination, null);
        // Hook failures of these I/O kinds are ignored so that a placed file still counts as
        // finished.
        try { DownloadFileHooks.Finished?.Invoke(destination, item.Url, item.Referrer); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
        if (error is not null) throw new HashMismatchException(error, destination);
        return destination;
    }

    /// <summary>"sha256:" önekini ve onaltılık olmayan karakterleri atıp küçük harfe çevirir.</summary>
    public static string NormalizeHash(string text)
    {
        var value = text.Trim();
        // Either "sha256:abc" or "sha-256=abc" loses its prefix. A colon at index 0 is not treated
        // as a prefix.
        var colon = value.IndexOfAny([':', '=']);
        if (colon > 0 &&
            value[..colon].Trim().Replace("-", "").Equals("sha256", StringComparison.OrdinalIgnoreCase))
            value = value[(colon + 1)..];
        // Every non-hex character is dropped, so "AB 12-cd" becomes "ab12cd"; empty input yields
        // an empty string.
        return new string(value.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Dosyayı yalnız okumak için, başkalarının okumasına izin vererek sırayla okuyup
    /// SHA-256 değerini küçük harfli onaltılık olarak döndürür.
    /// </summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        // A 1 MiB buffer with sequential scan suits hashing large files in one pass.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Yarım dosyayı, durum kaydını ve parça dizinini siler.</summary>
    public static void DeletePartFiles(string filePath)
    {
        TryDelete(DownloadFileNames.PartPath(filePath));
        TryDelete(DownloadFileNames.StatePath(filePath));
        // HLS segment leftovers are removed too, so a restart does not mix in stale segments.
        HlsDownloader.DeleteSegmentDirectory(filePath);
    }

    /// <summary>
    /// Silinemeyen dosya sessizce bırakılır.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Geçici iletim hatalarında işlemi beklemeyle yeniden dener.</summary>
    internal static async Task<T> WithRetriesAsync<T>(
        Func<Task<T>> action, int maxRetries, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return await action().ConfigureAwait(false); }
            catch (TransientDownloadException ex) when (attempt < maxRetries && !ct.IsCancellationRequested)
            {
                // Sunucu bekleme süresi bildirdiyse o kadar, yoksa artan aralıkla beklenir.
                var wait = ex.RetryAfter ?? DownloadHttp.Backoff(attempt);
                // BackoffScale multiplies both the server-given wait and the computed backoff.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(wait.TotalMilliseconds * DownloadHttp.BackoffScale), ct)
                    .ConfigureAwait(false);
            }
        }
    }
}
