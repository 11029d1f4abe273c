/*
 * Wraps one installed browser with a shared async command, giving the view a bindable button
 * label.
 */
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

public sealed class BrowserPageButton(InstalledBrowser browser, IAsyncRelayCommand<InstalledBrowser> open)
{
    public InstalledBrowser Browser { get; } = browser;
    /// <summary>
    /// Built anew on each read from the browser's name.
    /// </summary>
    public string Text => L.T($"{Browser.Name}: eklentiler sayfası");
    public IAsyncRelayCommand<InstalledBrowser> OpenCommand { get; } = open;
}
