using Avalonia.Controls;
namespace Vallevan.App.Views;

public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		// Loads the compiled markup layout; named elements are unset before this call.
		InitializeComponent();
	}
}
