using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
namespace Vallevan.Cli;

internal static class DownloadCommand
{
    /// <summary>
    /// Every option is pulled out of args with Take before the URL is read, so the URL has to be
    /// the first argument left over. Returns 2 for bad usage, 1 for a blocked or failed download,
    /// and 0 on success. Ctrl+C pauses the download; the same command resumes it.
    /// </summary>
    public static async Task<int> RunAsync(AppPaths paths, List<string> args, CancellationToken ct)
    {
        string? folder = Take(args, "--klasor") ?? Take(args, "--klasör"), fileName = Take(args, "--ad");
        string? connText = Take(args, "--baglanti") ?? Take(args, "--bağlantı"), checksum = Take(args, "--sha256");
        string? quality = Take(args, "--kalite");
        bool mp4 = args.Remove("--mp4"), page = args.Remove("--sayfa");
        int? connections = int.TryParse(connText, out var c) && c is >= 1 and <= DownloadSettings.MaxConnectionCount ? c : null;
        if (args.FirstOrDefault() is not { } url || !url.Contains("://") || (connText != null && connections == null))
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli indir <adres> [--klasor X] [--baglanti N (1–16)] [--sha256 H] [--mp4] " +
                "[--sayfa [--kalite 1080p|720p|mp3|m4a]]"));
            return 2;
        }

        // The CLI keeps its own queue beside the app's, so the app's list is never run or
        // overwritten from here; paused CLI downloads resume from this queue.
        await using var manager = new DownloadManager(new DownloadManagerOptions
        {
            ConfigDir = Path.Combine(paths.ConfigDir, "indir-cli"),
            DefaultDownloadsFolder = () => paths.DownloadsDirectory,
            TempDir = Path.Combine(paths.CacheDir, "video-gecici"),
        });
        DownloadItem item;
        try
        {
            item = manager.Add(new DownloadRequest
            {
                Url = url, FileName = fileName, Connections = connections, Sha256 = checksum,
                Folder = folder is null ? null : Path.GetFullPath(paths.Expand(folder)),
                RemuxToMp4 = mp4 ? true : null, IsPage = page, VideoQuality = quality,
            });
        }
        catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
        // Add hands back the unfinished download of the same address, so a paused one resumes.
        if (item.Status is DownloadStatus.Paused or DownloadStatus.Failed)
        {
            manager.Resume(item.Id);
            Console.Error.WriteLine(L.T("Yarım kalan indirme sürdürülüyor."));
        }
        manager.Start();
        try
        {
            var last = await ReportAsync(manager, item.Id, ct);
            Console.Error.Write("\r" + new string(' ', 120) + "\r");
            if (last?.Item.Status == DownloadStatus.Completed)
            {
                Console.WriteLine(L.T("Tamamlandı: ") + last.Item.FilePath);
                return 0;
            }
            Console.Error.WriteLine(last?.Item.Error ?? L.T("İndirme tamamlanamadı."));
            return 1;
        }
        catch (OperationCanceledException)
        {
            manager.Pause(item.Id);
            await manager.StopAsync();
            Console.Error.Write("\r" + new string(' ', 120) + "\r");
            Console.Error.WriteLine(L.T("Duraklatıldı; sürdürmek için aynı komutu yeniden çalıştırın."));
            throw;
        }
    }

    /// <summary>
    /// Redirected output gets one line every 2 s. A terminal gets one line redrawn in place every
    /// 0.5 s. Returns the snapshot that finished the download, or null if it left the list.
    /// </summary>
    private static async Task<DownloadSnapshot?> ReportAsync(DownloadManager manager, string id, CancellationToken ct)
    {
        var redirected = Console.IsErrorRedirected;
        var interval = TimeSpan.FromMilliseconds(redirected ? 2000 : 500);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lastLine = TimeSpan.Zero;
        while (true)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(200), ct);
            var snap = manager.Get(id);
            if (snap is null || DownloadManager.IsFinished(snap.Item.Status)) return snap;
            if (sw.Elapsed - lastLine < interval) continue;
            lastLine = sw.Elapsed;
            var line = Line(snap);
            try
            {
                if (redirected) Console.Error.WriteLine(line);
                else Console.Error.Write("\r" + line.PadRight(Math.Min(Console.BufferWidth > 0 ? Console.BufferWidth - 1 : 100, 110)));
            }
            catch (IOException) { }
        }
    }

    internal static string Line(DownloadSnapshot snap)
    {
        var item = snap.Item;
        // Shows a percentage when the total is known, otherwise parts done out of total, otherwise
        // nothing.
        var pct = item.TotalBytes is { } t && t > 0 ? SizeFormatter.Percent(snap.Fraction ?? 0) + " · "
            : snap.Parts is { Total: > 0 } parts ? $"{L.T($"{parts.Done}/{parts.Total} parça")} · "
            : "";
        var size = item.TotalBytes is { } tot && tot > 0
            ? $"{SizeFormatter.Format(item.DownloadedBytes)} / {SizeFormatter.Format(tot)}"
            : SizeFormatter.Format(item.DownloadedBytes);
        var spd = L.T($"{SizeFormatter.Format(snap.BytesPerSecond)}/sn");
        var eta = snap.Remaining is { } left ? " · " + L.T($"kalan {TimeFormatter.Duration(left)}") : "";
        var conn = snap.ActiveConnections > 1 ? " · " + L.T($"{snap.ActiveConnections} bağlantı") : "";
        return $"{pct}{size} · {spd}{eta}{conn}";
    }

    /// <summary>
    /// Removes the first matching flag and its value. Returns null if the flag is missing or has no
    /// value after it.
    /// </summary>
    private static string? Take(List<string> args, string name)
    {
        int i = args.IndexOf(name);
        if (i < 0 || i + 1 >= args.Count) return null;
        string value = args[i + 1];
        args.RemoveRange(i, 2);
        return value;
    }
}
