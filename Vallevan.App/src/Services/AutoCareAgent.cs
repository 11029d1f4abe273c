using Avalonia.Threading;
using Vallevan.App.ViewModels;
using Vallevan.Core.AutoCare;
using Vallevan.Core.GameMode;
using Vallevan.Core.Licensing;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.App.Services;

/// <summary>
/// Runs auto care from the open app: every few minutes it probes idle time, free space on the
/// system drive and game mode, lets <see cref="AutoCareTriggers.Decide"/> choose, and starts a run
/// through the view model (which hands it to the system task when one is set up).
/// </summary>
public sealed class AutoCareAgent
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

    private readonly AutoCareViewModel _autoCare;
    private readonly ISettingsProvider _settings;
    private readonly GameModeStore _gameMode;
    private DispatcherTimer? _timer;

    public AutoCareAgent(AutoCareViewModel autoCare, ISettingsProvider settings, GameModeStore gameMode)
    {
        _autoCare = autoCare;
        _settings = settings;
        _gameMode = gameMode;
    }

    public void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = CheckInterval };
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
    }

    private async Task CheckAsync()
    {
        // Like the scheduled run (AutoCareEntry), care runs only while the licence allows use.
        if (!_settings.Current.AutoCareEnabled || !LicenseGate.CheckOffline(AppServices.Platform.Services.Paths).IsAllowed) return;
        try
        {
            var now = DateTimeOffset.Now;
            var space = SystemDrive.GetSpace();
            var probe = new AutoCareProbe(now, _autoCare.Host.GetIdleTime(), space?.Free, space?.Total, _gameMode.PausesAutoCare(now));
            if (AutoCareTriggers.Decide(_autoCare.Store.Load(), probe) is { } trigger)
                await _autoCare.StartAsync(trigger);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine("[vallevan] otonom bakım denetimi: " + ex.Message);
        }
    }
}
