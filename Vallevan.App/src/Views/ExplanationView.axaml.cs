/*
 * Avalonia user control whose content is defined entirely by its markup.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class ExplanationView : UserControl
{
    public ExplanationView()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
