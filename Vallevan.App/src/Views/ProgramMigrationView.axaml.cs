using Avalonia.Controls;

namespace Vallevan.App.Views;

/// <summary>Program setlerini dışa aktarma / içe aktarma.</summary>
public partial class ProgramMigrationView : UserControl
{
    /// <summary>
    /// Builds the tree from the XAML; the data context supplies ProgramMigrationViewModel.
    /// </summary>
    public ProgramMigrationView() => InitializeComponent();
}
