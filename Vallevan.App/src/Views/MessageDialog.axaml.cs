/*
 * Fills a message window's title and text, optionally widens it, swaps in an alert icon with
 * danger colours for errors, and closes on OK.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Vallevan.App.Resources;
using Vallevan.Core.Localization;

namespace Vallevan.App.Views;

public partial class MessageDialog : Window
{
    public MessageDialog() : this(L.T("Bilgi"), "", false) { }

    public MessageDialog(string title, string message, bool isError = false, bool wide = false)
    {
        InitializeComponent();
        if (wide) Width = 560;
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        if (isError)
        {
            DialogIcon.Data = Icons.Alert;
            // If a resource is missing or is not a brush, the default colour stays in place.
            if (this.TryFindResource("VallevanDangerSoftBrush", ActualThemeVariant, out var bg) && bg is IBrush bgb)
                IconHost.Background = bgb;
            if (this.TryFindResource("VallevanDangerBrush", ActualThemeVariant, out var fg) && fg is IBrush fgb)
                DialogIcon.Foreground = fgb;
        }

        // Closing passes no result value.
        OkButton.Click += (_, _) => Close();
    }
}
