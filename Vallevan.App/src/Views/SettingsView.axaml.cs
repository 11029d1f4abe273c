/*
 * Sets up the settings view, assigning the keep and suggestion lists' templates from code once the
 * markup has loaded.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
namespace Vallevan.App.Views;

public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		// Runs first so KeepList and SuggestionList exist before their templates are assigned.
		InitializeComponent();
		// The row and suggestion templates are built in code (SettingsView.Cookies.axaml.cs).
		KeepList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CookieTemplates.BuildKeepRow(null!));
		SuggestionList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CookieTemplates.BuildSuggestionPanel(null!));
		SuggestionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CookieTemplates.BuildSuggestionButton(null!));
	}
}
