/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class GameModeView : UserControl
{
    public GameModeView()
    {
        InitializeComponent();
    }
}
