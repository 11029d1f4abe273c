using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;
using Vallevan.Core.Update;
namespace Vallevan.Cli;

internal static class DownloadCommand
{
    /// <summary>
    /// Every option is pulled out of args with Take before the URL is read, so the URL has to be
    /// the first argument left over. Returns 2 for bad usage, 1 for a blocked or failed download,
    /// and 0 on success.
    /// </summary>
    public static async Task<int> RunAsync(AppPaths paths, List<string> args, CancellationToken ct)
    {
        string? outPath = Take(args, "--cikis"), fileName = Take(args, "--ad");
        string? checksum = null, algorithm = null, modeText = Take(args, "--mod");
        var settings = SettingsStore.Load(paths);
        int? parallel = int.TryParse(Take(args, "--paralel"), out var p) ? p : null;
        bool sharesExplicit = Take(args, "--paylas") is { } sh && int.TryParse(sh, out _);
        // Only one checksum is used, chosen in the order SHA-256, then MD5, then SHA-1.
        if (Take(args, "--sha256") is { } sha) { checksum = sha; algorithm = "SHA-256"; }
        else if (Take(args, "--md5") is { } md5) { checksum = md5; algorithm = "MD5"; }
        else if (Take(args, "--sha1") is { } sha1) { checksum = sha1; algorithm = "SHA-1"; }
        if (args.FirstOrDefault() is not { } url || !url.Contains("://"))
        { Console.Error.WriteLine(L.T("Kullanım: vallevan-cli indir <url> [--mod özel|tarayici] [--cikis dosya] [--ad ad] [--sha256 hex|--md5|--sha1 hex]")); return 2; }
        if (modeText == "tarayici")
        {
            var hand = new Vallevan.Core.Downloads.IncomingDownloadHandoff(settings.BrowserIntegration, settings.BrowserIntegration.BrowserHandoffEnabled, settings.BrowserIntegration.Version);
            // The handoff is refused unless the status is Accept and a target is set.
            if (hand.HandleAbsolute(url) is { Status: not InterceptionStatus.Accept } or { Target: null })
            { Console.Error.WriteLine(L.T("Bağlantı Vallevan tarafından alınamadı. Gizli adres, desteklenen bir indirme şeması mı, Vallevan'ta kapalı mı bir profil / Etki alanı mı? Tarayıcı eklentisinin sunduğu alma yolu kullanılır.")); return 1; }
            url = hand.Target!;
        }
        // This check runs after the handoff, so a target rewritten by the browser step is checked
        // too.
        if (!PathGuards.IsValidPublicUrl(url)) { Console.Error.WriteLine(L.T("Bu bağlantı engellendi (gizli/yerel adres veya desteklenmeyen şema).")); return 1; }
        using var http = new HttpClient(DownloadEngine.CreateHttpHandler(settings.TimeoutSeconds, settings.CertificateCheck)) { Timeout = TimeSpan.FromMinutes(4) };
        var engine = new DownloadEngine(http);
        var progress = new DownloadProgress(); using var stop = new CancellationTokenSource();
        var reporter = ReportAsync(progress, stop.Token);
        try {
            // Parallel parts are requested for mode "özel" or when --paralel is above 1.
            var result = await engine.DownloadAsync(url, () => settings, progress, ct,
                userChunkCount: modeText == "özel" || (parallel.HasValue && parallel.Value > 1), outputPath: outPath, fileName: fileName,
                checksum: checksum, checksumAlgorithm: algorithm, expectedTotal: null, ifRange: null, freshTransfer: false, hostScheduler: null);
            // The reporter is stopped before the line is cleared, so a late progress write cannot
            // overwrite the final message.
            stop.Cancel(); await reporter;
            Console.Error.Write("\r" + new string(' ', 120) + "\r");
            Console.WriteLine(L.T("Tamamlandı: ") + result);
            return 0;
        } catch (DownloadException ex) {
            stop.Cancel(); await reporter;
            Console.Error.Write("\r" + new string(' ', 120) + "\r");
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Redirected output gets one line every 2 s. A terminal gets one line redrawn in place every
    /// 0.5 s. The loop ends only on cancellation or an IOException.
    /// </summary>
    private static async System.Threading.Tasks.Task ReportAsync(DownloadProgress progress, CancellationToken ct)
    {
        var redirected = Console.IsErrorRedirected;
        var interval = TimeSpan.FromMilliseconds(redirected ? 2000 : 500);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long lastBytes = progress.Downloaded;
        var lastTime = sw.Elapsed;
        double speed = 0;
        try
        {
            while (true)
            {
                await System.Threading.Tasks.Task.Delay(interval, ct);
                var now = sw.Elapsed;
                long bytes = progress.Downloaded;
                var dt = (now - lastTime).TotalSeconds;
                // The first sample is used as it is. After that the speed is smoothed: 1000 B/s
                // before and a 2000 B/s sample give 600 + 800 = 1400 B/s.
                if (dt > 0) speed = speed == 0 ? (bytes - lastBytes) / dt : speed * 0.6 + (bytes - lastBytes) / dt * 0.4;
                lastBytes = bytes; lastTime = now;
                var line = Line(progress, bytes, Math.Max(0, speed));
                if (redirected) Console.Error.WriteLine(line);
                else Console.Error.Write("\r" + line.PadRight(Math.Min(Console.BufferWidth > 0 ? Console.BufferWidth - 1 : 100, 110)));
            }
        }
        catch (System.OperationCanceledException) { }
        catch (System.IO.IOException) { }
    }

    internal static string Line(DownloadProgress progress, long bytes, double speed)
    {
        // Shows a percentage when the total is known, otherwise parts done out of total, otherwise
        // nothing.
        var pct = progress.Total is { } t && t > 0 ? SizeFormatter.Percent((double)bytes / t) + " · " : progress.Parts is { Total: > 0 } parts ? $"{L.T($"{parts.Done}/{parts.Total} parça")} · " : "";
        var size = progress.Total is { } tot && tot > 0 ? $"{SizeFormatter.Format(bytes)} / {SizeFormatter.Format(tot)}" : SizeFormatter.Format(bytes);
        var spd = L.T($"{SizeFormatter.Format((long)speed)}/sn");
        // An ETA needs a known total and a speed above 1 B/s. For example, 10 MB left at 2 MB/s
        // gives 5 s.
        var eta = progress.Total is { } total && total > 0 && speed > 1 ? " · " + L.T($"kalan {TimeFormatter.Duration(TimeSpan.FromSeconds((total - bytes) / speed))}") : "";
        var conn = progress.Connections > 1 ? " · " + L.T($"{progress.Connections} bağlantı") : "";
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
