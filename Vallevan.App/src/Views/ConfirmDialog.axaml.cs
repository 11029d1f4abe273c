/*
 * Shows a confirmation window with a title, a message and an OK label, and can restyle OK as a
 * dangerous action; it closes with true for OK and false for Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Vallevan.App.Resources;
using Vallevan.Core.Localization;

namespace Vallevan.App.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog() : this(L.T("Onay"), "", L.T("Tamam"), false)
    {
    }

    public ConfirmDialog(string title, string message, string okText, bool destructive)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = okText;
        if (destructive)
        {
            // Swapping the style class from "accent" to "danger" makes the OK button match danger
            // styles instead.
            OkButton.Classes.Remove("accent");
            OkButton.Classes.Add("danger");
        }
        // The value passed to Close becomes the dialog result returned to the caller of
        // ShowDialog.
        OkButton.Click += (_, _) => Close(true);
        CancelButton.Click += (_, _) => Close(false);
   }
}
