/*
 * Wraps one action on a finding as a bindable command. The command passes this wrapper to the
 * shared run delegate. It is enabled only while this action is not running and the supplied canRun
 * check passes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Modules;

namespace Vallevan.App.ViewModels;

using Vallevan.Core.Localization;

public partial class FindingActionViewModel : ViewModelBase
{
    public FindingActionViewModel(
        FindingAction action,
        FindingViewModel finding,
        Func<FindingActionViewModel, Task> run,
        Func<bool> canRun)
    {
        Action = action;
        Finding = finding;

        // Passing this lets one shared run delegate know which action and which finding to
        // execute.
        RunCommand = new AsyncRelayCommand(
            () => run(this),
            () => !IsRunning && canRun());
    }

    public FindingAction Action { get; }
    public FindingViewModel Finding { get; }

    public string Label => Action.Label;
    public bool IsDestructive => Action.IsDestructive;
    public bool RequiresElevation => Action.RequiresElevation;

    /// <summary>
    /// Only actions that need elevation get the extra suffix. Other actions use their plain label
    /// as the tooltip.
    /// </summary>
    public string ToolTipText =>
        Action.RequiresElevation
            ? L.T($"{Action.Label} (yetki gerektirir)")
            : Action.Label;

    public IAsyncRelayCommand RunCommand { get; }

    /// <summary>
    /// Changing IsRunning re-evaluates RunCommand's CanExecute, which disables the command while a
    /// run is in progress.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _isRunning;
}
