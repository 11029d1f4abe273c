/*
 * Connects a password box to a PasswordCheckViewModel: edits keep the model's HasInput flag
 * current, and both the button and Enter lead to StartCheck. StartCheck copies the text into a
 * buffer from PwnedPasswordRules.Pinned, empties the box and awaits the model's check.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Vallevan.App.ViewModels;
using Vallevan.Core.Security;

namespace Vallevan.App.Views;

public partial class PasswordCheckView : UserControl
{
    public PasswordCheckView()
    {
        InitializeComponent();
        CheckButton.Click += OnCheckClick;
        PasswordBox.KeyDown += OnPasswordKeyDown;
        PasswordBox.TextChanged += (_, _) =>
        {
            if (DataContext is PasswordCheckViewModel model)
                model.HasInput = !string.IsNullOrEmpty(PasswordBox.Text);
        };

        // Parola kutusundan panoya kopyalama ve kesme engellenir.
        PasswordBox.CopyingToClipboard += BlockClipboard;
        PasswordBox.CuttingToClipboard += BlockClipboard;

        // Leaving the visual tree empties the box, so typed text does not stay in it.
        DetachedFromVisualTree += (_, _) => PasswordBox.Clear();
    }

    private static void BlockClipboard(object? sender, RoutedEventArgs e) => e.Handled = true;

    private void OnPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter)
            return;

        // Enter is marked handled so it stops here once the check starts.
        e.Handled = true;
        StartCheck();
    }

    private void OnCheckClick(object? sender, RoutedEventArgs e) => StartCheck();

    private async void StartCheck()
    {
        if (DataContext is not PasswordCheckViewModel model || !model.CanCheck)
            return;

        // Null means the box was empty, so no check runs.
        if (TakePassword() is not { } chars)
            return;

        await model.CheckAsync(chars);
        PasswordBox.Focus();
    }

    /// <summary>
    /// Parolayı kutudan sabitlenmiş bir diziye kopyalayıp kutuyu boşaltır.
    /// </summary>
    private char[]? TakePassword()
    {
        var text = PasswordBox.Text;
        if (string.IsNullOrEmpty(text))
            return null;

        var buffer = PwnedPasswordRules.Pinned<char>(text.Length);
        text.CopyTo(0, buffer, 0, text.Length);

        // Clearing raises TextChanged, which sets HasInput back to false.
        PasswordBox.Clear();
        return buffer;
    }
}
