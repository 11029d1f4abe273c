using CommunityToolkit.Mvvm.Input;

namespace Vallevan.App.ViewModels;

/// <summary>
/// One entry of a page's "tool" dropdown: a label, a tooltip and the action it runs.
/// </summary>
public sealed class PageToolViewModel
{
    public PageToolViewModel(string label, string tip, Func<System.Threading.Tasks.Task> run)
    {
        Label = label;
        // Falls back to the label when no tooltip text is passed.
        Tip = tip ?? label;
        // The command runs the action asynchronously and stays disabled while a previous run is
        // still in progress.
        RunCommand = new AsyncRelayCommand(run);
    }

    public string Label { get; }
    public string Tip { get; }
    public IAsyncRelayCommand RunCommand { get; }
}
