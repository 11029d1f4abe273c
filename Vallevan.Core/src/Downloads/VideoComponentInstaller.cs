/*
 * Installs the yt-dlp and FFmpeg/FFprobe tools into a tools directory from configurable download
 * sources. Each install first fetches a SHA-256 list and finds the expected hash for the asset,
 * then streams the asset to a temporary file in the tools directory while hashing it and enforcing
 * a size cap. Only after the hash matches is the file renamed or extracted into its final name.
 * yt-dlp installs also resolve the latest release tag from a redirect. Static helpers read the
 * installed yt-dlp version and compare version strings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Video indirme bileşenlerini (yt-dlp &amp; FFmpeg/FFprobe) yapılandırılmış kaynaklardan
/// indirir, SHA-256 ile doğrular ve <c>MediaTools.ToolsDirectory</c> altına kurar.
/// </summary>
public sealed class VideoComponentInstaller
{
    /// <summary>SHA-256 listesi için belleğe okunacak en fazla bayt (256 KB).</summary>
    public const long MaxSumsBytes = 262_144;

    /// <summary>Bir bileşen indirmesi için üst boyut sınırı (600 MB).</summary>
    public const long MaxDownloadBytes = 600L * 1024 * 1024;

    /// <summary>
    /// Supplied by the caller; this class never disposes it.
    /// </summary>
    private readonly HttpClient _client;
    private readonly string _toolsDir;
    private readonly ComponentSources _sources;

    /// <summary>Paylaşılan bir <see cref="HttpClient"/> ile inşa eder.</summary>
    public VideoComponentInstaller(HttpClient client, string? toolsDir = null, ComponentSources? sources = null)
    {
        _client = client;
        // Falls back to the shared tools directory when the caller passes no path.
        _toolsDir = toolsDir ?? MediaTools.ToolsDirectory;
        _sources = sources ?? new ComponentSources();
    }

    /// <summary>
    /// yt-dlp &ldquo;latest&rdquo; adresinin yönlendirmesindeki <c>Location</c> başlığından
    /// son sürüm etiketini okur; yönlendirme izlenmez. Etiket bulunamazsa ya da
    /// geçersiz karakter içerirse <see cref="DownloadException"/> fırlatır.
    /// </summary>
    public async Task<string> LatestYtDlpVersionAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _sources.YtDlpLatest);
        request.Headers.TryAddWithoutValidation("User-Agent", DownloadHttp.DefaultUserAgent);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        var location = response.Headers.Location?.ToString();
        // When there is no Location header, this is -1 and the tag branch below is skipped.
        var tagIndex = location?.LastIndexOf("/tag/", StringComparison.Ordinal) ?? -1;
        // Only a 3xx response whose target contains "/tag/" yields a version; a 200 or an error
        // response falls through to the exception.
        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && tagIndex >= 0)
        {
            // Adding 5 skips the "/tag/" marker, so ".../releases/tag/2024.11.04/" gives
            // "2024.11.04" once the trailing slash is trimmed.
            var tag = Uri.UnescapeDataString(location![(tagIndex + 5)..].Trim('/'));
            // Only ASCII letters, digits, '-', '.' and '_' are accepted, because the tag is later
            // placed into a download URL.
            if (tag.Length > 0 && tag.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                return tag;
        }

        throw new DownloadException(L.T("yt-dlp'nin son sürümü öğrenilemedi."));
    }

    /// <summary>
    /// <c>yt-dlp --version</c> çıktısını kırpıp döner (&lt;40 karakter); komut başarısızsa
    /// ya da çıktı uygun değilse <see langword="null"/> döner.
    /// </summary>
    public static async Task<string?> InstalledVersionAsync(string ytDlp, CancellationToken ct)
    {
        var result = await new CommandRunner()
            .RunAsync(ytDlp, ["--version"], ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        var value = result.StdOut.Trim();
        // An empty result, a failed run, or output of 40 or more characters gives null.
        return result.Success && value.Length > 0 && value.Length < 40 ? value : null;
    }

    /// <summary>
    /// <paramref name="installed"/> sürümü <paramref name="latest"/>'ten eski mi?
    /// Baştaki <c>v</c> kırpılır, sürüm <c>.</c> ve <c>-</c> ile bölünür ve her parça
    /// sayı olarak karşılaştırılır; sayı olmayan ya da eksik parçalar 0 sayılır.
    /// </summary>
    public static bool IsOlder(string installed, string latest)
    {
        // Non-numeric segments become 0, so "v1.0-rc" parses as [1, 0, 0].
        static int[] Parts(string v) => v.Trim().TrimStart('v').Split('.', '-').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var a = Parts(installed);
        var b = Parts(latest);
        // Missing positions count as 0, so "1.2" and "1.2.0" compare equal. Example: "2024.10.07"
        // against "2024.11.04" differs first at index 1, where 10 < 11, so the result is true.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x < y;
        }

        // Equal versions are not older.
        return false;
    }

    /// <summary>
    /// Son yt-dlp'yi indirip SHA-256'sıyla doğrular ve <c>ToolsDirectory</c>'ye yazar
    /// (Windows dışında çalıştırma izni verilir). Çalıştırıp test etmez.
    /// </summary>
    public async Task<ComponentInstallResult> InstallYtDlpAsync(
        IProgress<(long Received, long? Total)>? progress, CancellationToken ct)
    {
        // A null asset name means no build exists for this architecture, so the install stops
        // before any network call.
        var asset = MediaTools.YtDlpAssetName()
            ?? throw new DownloadException(L.T("yt-dlp bu işlemci mimarisi için yayımlanmıyor."));

        var latest = await LatestYtDlpVersionAsync(ct).ConfigureAwait(false);
        // The escaped tag is substituted into the download template with invariant formatting.
        // Relative names such as the sums file and the asset then resolve against this base.
        var downloadBase = new Uri(string.Format(CultureInfo.InvariantCulture, _sources.YtDlpDownload, Uri.EscapeDataString(latest)));
        // A missing entry for this asset aborts the install before anything is written to disk.
        var expected = ChecksumList.Find(await ReadTextAsync(new Uri(downloadBase, _sources.YtDlpSums), ct).ConfigureAwait(false), asset)
            ?? throw new DownloadException(L.T($"SHA-256 listesinde {asset} yok; kurulmadı."));

        Directory.CreateDirectory(_toolsDir);
        // The temporary file sits in the target directory, so the later File.Move is a rename on
        // the same volume.
        var temp = Path.Combine(_toolsDir, MediaTools.YtDlpFileName + ".indiriliyor");
        try
        {
            var (sha, length) = await DownloadVerifiedAsync(
                new Uri(downloadBase, asset), temp, expected, progress, ct).ConfigureAwait(false);

            var finalPath = Path.Combine(_toolsDir, MediaTools.YtDlpFileName);
            // The permission bits match 0755. They are set on the temporary file, so the file
            // already has execute permission when it takes the final name.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

            // Replaces any existing yt-dlp.
            File.Move(temp, finalPath, overwrite: true);
            return new ComponentInstallResult(finalPath, latest, sha, length);
        }
        finally
        {
            // After a successful move the temporary path no longer exists; on any failure this
            // removes a partial or rejected download.
            DownloadRunner.TryDelete(temp);
        }
    }

    /// <summary>
    /// FFmpeg paketini indirip SHA-256'sıyla doğrular, ZIP'ten
    /// <c>ffmpeg(.exe)</c> ve <c>ffprobe(.exe)</c>'yi <c>ToolsDirectory</c>'ye çıkarır
    /// (her dosya önce geçici adla yazılıp sonra taşınır). Çalıştırıp test
    /// etmez. Dönen <see cref="ComponentInstallResult.Path"/> ffmpeg'dir.
    /// </summary>
    /// <exception cref="DownloadException">Platform için hazır FFmpeg paketi yoksa
    /// (Linux/macOS'ta paket yöneticisi ile kurulur) ya da sums'ta yoksa.</exception>
    public async Task<ComponentInstallResult> InstallFfmpegAsync(
        IProgress<(long Received, long? Total)>? progress, CancellationToken ct, string? assetName = null)
    {
        // An explicit asset name overrides platform detection.
        var asset = assetName
            ?? MediaTools.FfmpegAssetName()
            ?? throw new DownloadException(L.T("Bu sistemde ffmpeg'i paket yöneticisiyle kurun (ör. sudo apt install ffmpeg)."));

        var baseUri = new Uri(_sources.FfmpegDownload);
        var expected = ChecksumList.Find(await ReadTextAsync(new Uri(baseUri, _sources.FfmpegSums), ct).ConfigureAwait(false), asset)
            ?? throw new DownloadException(L.T($"SHA-256 listesinde {asset} yok; kurulmadı."));

        Directory.CreateDirectory(_toolsDir);
        var temp = Path.Combine(_toolsDir, "ffmpeg.zip.indiriliyor");
        try
        {
            var (sha, length) = await DownloadVerifiedAsync(
                new Uri(baseUri, asset), temp, expected, progress, ct).ConfigureAwait(false);

            // A .zip asset holds Windows binaries with the .exe suffix; other assets use bare
            // names.
            var extension = asset.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? ".exe" : "";
            string? ffmpegPath = null;
            using (var zip = ZipFile.OpenRead(temp))
            {
                foreach (var wanted in new[] { "ffmpeg" + extension, "ffprobe" + extension })
                {
                    // Takes the first entry whose path ends in "/bin/<name>", so archive layouts
                    // with different top-level folders still match.
                    var entry = zip.Entries.FirstOrDefault(e =>
                        e.FullName.EndsWith("/bin/" + wanted, StringComparison.OrdinalIgnoreCase));
                    if (entry is null)
                        throw new DownloadException(L.T($"Arşivde {wanted} yok; kurulmadı."));

                    var finalPath = Path.Combine(_toolsDir, wanted);
                    var tempEntry = finalPath + ".indiriliyor";
                    // Each tool is extracted to a temporary name and then moved, so an interrupted
                    // extraction does not leave a truncated binary under the final name.
                    entry.ExtractToFile(tempEntry, overwrite: true);
                    File.Move(tempEntry, finalPath, overwrite: true);
                    if (wanted.StartsWith("ffmpeg", StringComparison.Ordinal))
                        ffmpegPath = finalPath;
                }
            }

            // This is non-null because the loop throws when the ffmpeg entry is missing. The asset
            // name is reported as the version.
            return new ComponentInstallResult(ffmpegPath!, asset, sha, length);
        }
        finally
        {
            DownloadRunner.TryDelete(temp);
        }
    }

    /// <summary>Küçük bir sunucu yanıtını (SHA-256 listesi) belleğe okur.</summary>
    private async Task<string> ReadTextAsync(Uri uri, CancellationToken ct)
    {
        var (response, _) = await DownloadHttp.SendAsync(
            _client, new RequestContext { Url = uri }, uri, from: null, ct).ConfigureAwait(false);
        using (response)
        {
            // Any status other than 200 is turned into an exception by DownloadHttp.Classify.
            if (response.StatusCode != HttpStatusCode.OK)
                throw DownloadHttp.Classify(response);

            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // The size is checked after the whole body is in memory, so the cap limits the text
            // that gets parsed, not the bytes that are received.
            if (bytes.Length > MaxSumsBytes)
                throw new DownloadException(L.T("SHA-256 listesi beklenenden büyük; kurulmadı."));
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Dosyayı <paramref name="target"/>'a indirirken SHA-256'sını hesaplar; boyut sınırı
    /// aşılırsa ya da özet eşleşmezse (dosyayı silerek) hata fırlatır. Özeti ve uzunluğu döner.
    /// </summary>
    private async Task<(string Sha256, long Length)> DownloadVerifiedAsync(
        Uri uri, string target, string expected, IProgress<(long, long?)>? progress, CancellationToken ct)
    {
        var (response, _) = await DownloadHttp.SendAsync(
            _client, new RequestContext { Url = uri }, uri, from: null, ct).ConfigureAwait(false);
        using (response)
        {
            // The status must be exactly 200 before anything is written to the target file.
            if (response.StatusCode != HttpStatusCode.OK)
                throw DownloadHttp.Classify(response);

            var totalBytes = response.Content.Headers.ContentLength;
            // When the server sends no Content-Length, this comparison is false and only the
            // running total below enforces the cap.
            if (totalBytes > MaxDownloadBytes)
                throw new DownloadException(L.T("Bileşen dosyası beklenenden büyük; kurulmadı."));

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                long total = 0;
                await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                    65536, FileOptions.Asynchronous))
                {
                    var buffer = new byte[65536];
                    int read;
                    // Each chunk is hashed and written in the same iteration, so the digest covers
                    // exactly the bytes on disk.
                    while ((read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        total += read;
                        // Catches servers that omit or understate Content-Length; the partial file
                        // is left for the caller's cleanup.
                        if (total > MaxDownloadBytes)
                            throw new DownloadException(L.T("Bileşen dosyası beklenenden büyük; kurulmadı."));
                        // The total is null when the length is unknown.
                        progress?.Report((total, totalBytes));
                    }
                }

                // The file stream is already closed at this point, so the target can be deleted on
                // a mismatch.
                var sha = Convert.ToHexStringLower(hash.GetHashAndReset());
                // The comparison ignores case, so a sums list with uppercase hex still matches the
                // lowercase digest.
                if (!string.Equals(sha, expected, StringComparison.OrdinalIgnoreCase))
                {
                    DownloadRunner.TryDelete(target);
                    throw new DownloadException(L.T($"SHA-256 tutmadı (beklenen {expected}, inen {sha}); bileşen kurulmadı."));
                }

                // Returns the lowercase hex digest and the number of bytes actually written.
                return (sha, total);
            }
        }
    }
}
