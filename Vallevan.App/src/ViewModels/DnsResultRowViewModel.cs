/*
 * Wraps one resolver's DNS measurement stats as a display row, turning rank, timings and failures
 * into text and exposing a command that hands this row to a caller-supplied callback.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;

namespace Vallevan.App.ViewModels;

public class DnsResultRowViewModel : ViewModelBase
{
    private readonly Func<DnsResultRowViewModel, Task> _use;
    private readonly Func<bool> _canUse;

    public DnsResultRowViewModel(DnsResolverStats stats, Func<DnsResultRowViewModel, Task> use, Func<bool> canUse)
    {
        Stats = stats;
        _use = use;
        _canUse = canUse;
        // The command runs only when the target allows use and the shared canUse callback agrees;
        // it re-checks only when NotifyCanExecuteChanged is raised on it.
        UseCommand = new AsyncRelayCommand(() => _use(this), () => ShowUse && _canUse());
    }

    public DnsResolverStats Stats { get; }

    /// <summary>
    /// A resolver without a rank, such as Rank null, shows "–".
    /// </summary>
    public string RankText => Stats.Rank?.ToString() ?? "–";
    public string Name => Stats.Target.Name;
    public string Address => Stats.Target.AddressText;
    public string Note => Stats.Target.Note;
    public string MedianText => DnsFormat.Ms(Stats.MedianMs);
    public string P90Text => DnsFormat.Ms(Stats.P90Ms);
    public string FailuresText => DnsFormat.Failures(Stats);
    public bool HasFailures => Stats.Failed > 0;
    public bool IsCurrent => Stats.Target.IsCurrent;
    public bool IsLocalCache => Stats.Target.IsLocalCache;
    public bool ShowUse => Stats.Target.CanUse;
    public string UseName => L.T($"{Name} ({Address}) kullan");

    public IAsyncRelayCommand UseCommand { get; }
}
