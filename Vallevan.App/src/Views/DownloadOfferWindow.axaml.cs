using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Vallevan.Core.Downloads;

namespace Vallevan.App.Views;

/// <summary>
/// A toast near the bottom right announcing a download link in the clipboard: download it, or
/// ignore it.
///
/// It closes on its own after <see cref="AutoClose"/>: the offer is a convenience, and a toast you
/// never got to shouldn't sit there forever.
///
/// Deliberately never steals focus (ShowActivated="False"): the whole point is catching a copy *as
/// it happens* without taking the keyboard away from the window the user is working in.
/// </summary>
public partial class DownloadOfferWindow : Window
{
    /// <summary>How long the toast sits before clearing itself.</summary>
    private static readonly TimeSpan AutoClose = TimeSpan.FromSeconds(30);

    private readonly DispatcherTimer _timer;

    /// <summary>Parameterless only so Avalonia's XAML loader can build it for the designer; real
    /// code always uses the two-argument form.</summary>
    public DownloadOfferWindow() : this(new Uri("https://ornek.com/dosya.zip"), () => { }) { }

    public DownloadOfferWindow(Uri url, Action onDownload)
    {
        InitializeComponent();
        // When the address yields no file name, the host is shown instead so the bold line is
        // never left empty.
        NameText.Text = DownloadFileNames.FromUrl(url) ?? url.Host;
        UrlText.Text = url.AbsoluteUri;

        // The toast closes before the callback runs, so it is already gone by the time the
        // download work starts.
        DownloadButton.Click += (_, _) => { Close(); onDownload(); };
        IgnoreButton.Click += (_, _) => Close();
        CloseButton.Click += (_, _) => Close();

        // Armed when the window opens rather than at construction, so a toast that's still being
        // laid out isn't already counting down, and stopped on close.
        _timer = new DispatcherTimer { Interval = AutoClose };
        _timer.Tick += (_, _) => Close();
        Opened += (_, _) =>
        {
            PlaceBottomRight();
            _timer.Start();
        };
        // Every close path ends here, whether a button, the timer or the system, so the timer
        // cannot tick again afterwards.
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>The primary monitor, bottom right — a fixed corner, not a cursor follow.</summary>
    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        // With no primary screen reported, the window keeps whatever position it opened at.
        if (screen is null) return;
        var wa = screen.WorkingArea;
        double s = screen.Scaling;
        int margin = (int)(16 * s);
        // Rounding up means a fractional pixel size can only push the toast away from the edge,
        // never into the margin. At 125% scaling, 420 DIPs wide is 525 px and the margin is 20 px.
        int w = (int)Math.Ceiling(Bounds.Width * s);
        int h = (int)Math.Ceiling(Bounds.Height * s);
        // `WorkingArea` and `PixelPoint` are physical pixels while `Bounds` is in DIPs, so the
        // 16px margin and the size are scaled by hand. Anchoring to the work area rather than
        // the screen keeps the toast off a taskbar.
        Position = new PixelPoint(wa.Right - w - margin, wa.Bottom - h - margin);
    }
}
