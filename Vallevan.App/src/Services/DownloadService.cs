using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core;
using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Hosting;
using Vallevan.App.Design;

namespace Vallevan.App.Services;

/// <summary>
/// Access point of the download manager in the Avalonia application: the shared
/// <see cref="DownloadManager"/> is created on first access, configuring <see cref="DownloadHosting"/>
/// and the completion / failure notifications. <see cref="Start"/> additionally starts the
/// named pipe server that receives browser requests.
/// </summary>
public static class DownloadService
{
    private static readonly object Gate = new();
    private static DownloadManager? _manager;
    private static DownloadPipeServer? _pipe;

    /// <summary>
    /// Shared download manager, created on first access; design mode uses a separate
    /// directory with sample data.
    /// </summary>
    public static DownloadManager Manager
    {
        get
        {
            lock (Gate)
            {
                // Lazy access creates a non-listening manager; if this runs before Start, Start
                // keeps that manager and only adds the pipe.
                return _manager ??= Create(listen: false);
            }
        }
    }

    public static bool IsStarted
    {
        get
        {
            lock (Gate)
            {
                return _manager != null;
            }
        }
    }

    /// <summary>
    /// Raised when a download request received through the pipe has been added to the queue.
    /// </summary>
    public static event Action<DownloadItem>? BrowserRequestAccepted;

    /// <summary>
    /// Creates the listening manager if needed and starts the named pipe server.
    /// Idempotent.
    /// </summary>
    public static void Start()
    {
        lock (Gate)
        {
            // Only _pipe decides idempotence, so Start after StopAsync creates a new pipe around
            // the same manager.
            if (_pipe != null)
            {
                return;
            }

            _manager ??= Create(listen: true);
            _pipe = new DownloadPipeServer(HandleAsync);
            _pipe.Start();
        }
    }

    /// <param name="listen">
    /// True for the instance serving the pipe: outside design mode it uses the real configuration
    /// directory and starts the manager. Otherwise design mode uses its sample directory and
    /// everything else a separate temporary directory.
    /// </param>
    private static DownloadManager Create(bool listen)
    {
        DownloadHosting.Configure(typeof(DownloadService).Assembly.GetName().Version?.ToString(3));

        var paths = AppServices.Platform.Services.Paths;
        bool design = AppServices.IsDesign;
        // Only the listening non-design instance touches the real configuration; a non-listening
        // instance outside design mode uses a per-user temp directory, so test automation never
        // writes to real download state.
        var configDir = listen && !design
            ? paths.ConfigDir
            : design
                ? System.IO.Path.Combine(paths.ConfigDir, "indirme-ornek")
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vallevan-indirme-otomasyon-" + Environment.UserName);

        // Design mode gets sample data in its own directory
        if (design)
        {
            // Seeded into the same directory that configDir resolves to in design mode.
            DesignDownloads.Seed(System.IO.Path.Combine(paths.ConfigDir, "indirme-ornek"));
        }

        var manager = new DownloadManager(new DownloadManagerOptions
        {
            ConfigDir = configDir,
            DefaultDownloadsFolder = () => paths.DownloadsDirectory,
            TempDir = System.IO.Path.Combine(paths.CacheDir, "video-gecici"),
        });

        // Events go through NotifyAsync, which checks the setting on each event, so turning
        // notifications on or off takes effect without recreating the manager.
        manager.Completed += item =>
            _ = NotifyAsync(manager, L.T("İndirme tamamlandı"), item.FileName ?? item.Title ?? item.Url);
        manager.Failed += item =>
            _ = NotifyAsync(manager, L.T("İndirme başarısız"), (item.FileName ?? item.Title ?? item.Url) + "\n" + item.Error);

        // Only the listening instance outside design mode starts the manager
        if (listen && !design)
        {
            manager.Start();
        }

        return manager;
    }

    /// <summary>
    /// Shows a desktop notification only when <see cref="DownloadSettings.NotifyOnComplete"/> is on
    /// and not in design mode.
    /// </summary>
    private static Task NotifyAsync(DownloadManager manager, string title, string? body)
    {
        return manager.Settings.Current.NotifyOnComplete && !AppServices.IsDesign
            ? DesktopNotifier.NotifyAsync(title, body, CancellationToken.None)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Answers a named pipe request: a status request returns the version and the number of
    /// unfinished downloads; a download request is optionally probed with
    /// <see cref="DownloadManager.ProbeHandOffAsync"/> (a refusal keeps it in the browser),
    /// then passed to <see cref="DownloadManager.Add"/>.
    /// </summary>
    public static async Task<DownloadPipeReply> HandleAsync(DownloadPipeRequest request, CancellationToken ct)
    {
        // Reading Manager here can create a non-listening manager if HandleAsync runs through
        // DeliverPending before Start.
        var manager = Manager;
        switch (request.Type)
        {
            case "durum":
                return new DownloadPipeReply
                {
                    Ok = true,
                    Version = typeof(DownloadService).Assembly.GetName().Version?.ToString(3),
                    Downloads = manager.UnfinishedCount,
                };
            case "indir":
                var downloadRequest = DownloadPipeProtocol.ToDownloadRequest(request, out var error);
                if (downloadRequest == null)
                {
                    return DownloadPipeReply.Fail(error);
                }

                // Probing is skipped for page requests and in design mode; a non-null result is
                // the reason the download should stay in the browser.
                if (request.Probe == true && !downloadRequest.IsPage && !AppServices.IsDesign
                    && await manager.ProbeHandOffAsync(downloadRequest, ct) is { } refusalReason)
                {
                    return DownloadPipeReply.KeepInBrowser(refusalReason);
                }

                try
                {
                    var item = manager.Add(downloadRequest);
                    // Raised on the pipe handler's thread, not the UI thread; subscribers must
                    // marshal to the UI thread themselves.
                    BrowserRequestAccepted?.Invoke(item);
                    return new DownloadPipeReply { Ok = true, Id = item.Id };
                }
                catch (ArgumentException ex)
                {
                    return DownloadPipeReply.Fail(ex.Message);
                }
            default:
                return DownloadPipeReply.Fail(L.T($"Bilinmeyen istek türü: {request.Type}"));
        }
    }

    /// <summary>
    /// Disposes the named pipe first so that no new requests arrive, then stops the manager
    /// with <see cref="DownloadManager.StopAsync"/>.
    /// </summary>
    public static async Task StopAsync()
    {
        DownloadManager? manager;
        lock (Gate)
        {
            // Disposing under the lock stops new requests before the manager is stopped; _manager
            // is kept, so Manager still returns the stopped instance.
            _pipe?.Dispose();
            _pipe = null;
            manager = _manager;
        }

        if (manager != null)
        {
            await manager.StopAsync().ConfigureAwait(false);
        }
    }
}
