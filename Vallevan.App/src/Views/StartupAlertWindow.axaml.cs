/*
 * Shows a title and message in a small popup with review, OK and close buttons, and closes itself
 * after one minute. When opened it moves to the bottom-right of the primary screen and starts the
 * timer. Closing stops the timer.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Vallevan.App.Views;

public partial class StartupAlertWindow : Window
{
    private static readonly TimeSpan AutoClose = TimeSpan.FromMinutes(1);
    private readonly DispatcherTimer _timer;

    public StartupAlertWindow()
        : this("Vallevan", "", () => { }, () => { })
    {
    }

    public StartupAlertWindow(string title, string message, Action onReview, Action onOk)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;

        // The window closes before the callback runs.
        ReviewButton.Click += (_, _) =>
        {
            Close();
            onReview();
        };
        OkButton.Click += (_, _) =>
        {
            Close();
            onOk();
        };
        CloseButton.Click += (_, _) => Close();

        _timer = new DispatcherTimer { Interval = AutoClose };
        _timer.Tick += (_, _) => Close();
        Opened += (_, _) =>
        {
            PlaceBottomRight();
            _timer.Start();
        };
        // Stopping the timer here keeps a later tick from calling Close again.
        Closed += (_, _) => _timer.Stop();
    }

    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        // With no primary screen, the window keeps its default position.
        if (screen is null) return;
        var wa = screen.WorkingArea;
        var scale = screen.Scaling;
        // Bounds is in layout units and Position in physical pixels, so sizes are multiplied by
        // Scaling. For example, a width of 300 at scale 1.5 gives 450 pixels and a margin of 24.
        var pw = (int)Math.Ceiling(Bounds.Width * scale);
        var ph = (int)Math.Ceiling(Bounds.Height * scale);
        var margin = (int)(16 * scale);
        Position = new Avalonia.PixelPoint(wa.Right - pw - margin, wa.Bottom - ph - margin);
    }
}
