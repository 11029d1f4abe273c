using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Threading;
using Vallevan.Core.Downloads;
using Vallevan.App.Views;

namespace Vallevan.App.Services;

/// <summary>
/// Clipboard URL offer: every 1.5 s reads the clipboard; when the text has changed,
/// <see cref="ClipboardUrlDetector"/> finds a downloadable URL in it and that URL is not
/// already an unfinished download, a <see cref="DownloadOfferWindow"/> is shown.
/// Only active while <see cref="DownloadSettings.ClipboardMonitoring"/> is on.
/// </summary>
public sealed class DownloadClipboardWatcher : IDisposable
{
    private readonly Func<TopLevel?> _owner;
    private readonly DownloadManager _manager;
    private readonly DispatcherTimer _timer;
    private string? _last;
    /// <summary>
    /// False means the next clipboard read only records a baseline; it is reset whenever monitoring
    /// is off.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// DispatcherTimer ticks keep firing while an await is pending, so this flag stops overlapping
    /// clipboard reads.
    /// </summary>
    private bool _busy;

    public DownloadClipboardWatcher(Func<TopLevel?> owner, DownloadManager manager)
    {
        _owner = owner;
        _manager = manager;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
    }

    private async Task TickAsync()
    {
        var settings = _manager.Settings.Current;
        if (!settings.ClipboardMonitoring)
        {
            // Resetting the baseline means a URL already copied before monitoring is turned on is
            // not offered as a download.
            _primed = false; // When we switch on, the content available at that moment is taken as the baseline, it is not suggested.
            return;
        }

        // Previous access still in progress / no window → skip this round (no queue build-up)
        if (_busy || _owner() is not { Clipboard: { } clipboard })
        {
            return;
        }

        _busy = true;
        try
        {
            var text = await clipboard.TryGetTextAsync();
            if (!_primed)
            {
                _primed = true;
                _last = text;
                return;
            }

            // Comparing with the last text means a link is offered once per clipboard change, not
            // on every tick.
            if (text == _last)
            {
                return;
            }

            _last = text;

            if (ClipboardUrlDetector.Detect(text, settings) is not { } url)
            {
                return;
            }

            // Only unfinished downloads suppress the offer; a URL whose earlier download has
            // finished can be offered again.
            if (_manager.Snapshot().Any(s =>
                    s.Item.Url == url.AbsoluteUri && !DownloadManager.IsFinished(s.Item.Status)))
            {
                return;
            }

            new DownloadOfferWindow(url, () =>
            {
                try
                {
                    // Add throws ArgumentException for a request it refuses; the offer then just
                    // closes without adding anything.
                    _manager.Add(new DownloadRequest { Url = url.AbsoluteUri, Source = DownloadSources.Clipboard });
                }
                catch (ArgumentException)
                {
                }
            }).Show();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.Runtime.InteropServices.COMException)
        {
        }
        finally
        {
            _busy = false;
        }
    }

    public void Dispose()
    {
        _timer.Stop();
    }
}
