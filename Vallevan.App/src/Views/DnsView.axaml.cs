/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;

namespace Vallevan.App.Views;

public partial class DnsView : UserControl
{
    /// <summary>
    /// Builds the control tree from the paired XAML file.
    /// </summary>
    public DnsView() { InitializeComponent(); }
}
