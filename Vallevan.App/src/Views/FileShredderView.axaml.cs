/*
 * Loads the file shredder view's markup.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class FileShredderView : UserControl
{
    public FileShredderView()
    {
        InitializeComponent();
    }
}
