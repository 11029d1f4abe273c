using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Update;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Updates page backend: automatic background checks, manual re-check, a one-click
/// "Güncelle" that installs the new build and relaunches it, and an explicit "Yeniden Başlat".
/// It is also the single update surface the shell shows everywhere: the banner
/// (<see cref="ShowBanner"/>: a new build is ready, or an install finished but needs the app
/// restarted) and the settings page. Install progress sits on the banner.
/// </summary>
public partial class UpdateViewModel : ViewModelBase
{
    // The first automatic check runs a little after start so launch itself stays free;
    // after that the loop looks again periodically and checks only while the app is idle
    // and a check is due.
    static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(8);
    static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(6);

    readonly Updater? _updater;
    readonly ISettingsProvider _settings;
    bool _autoStarted;

    /// <summary>When set, the automatic background check loop stops.</summary>
    public bool SkipAutoCheck { get; set; }

    /// <param name="updater">Null when the current build cannot self-update.</param>
    public UpdateViewModel(Updater? updater, ISettingsProvider settings)
    {
        _updater = updater;
        _settings = settings;
        // Builds without an updater still show a version, read from this assembly.
        InstalledVersion = updater?.InstalledVersion ?? AppVersion.Of(typeof(UpdateViewModel).Assembly);
        RefreshLastCheckText();
    }

    /// <summary>False for builds that cannot self-update: the settings section is then
    /// hidden entirely.</summary>
    public bool IsSupported => _updater is not null;

    /// <summary>Version number of the running build.</summary>
    public string InstalledVersion { get; }

    /// <summary>"Yüklü sürüm: {x}" line.</summary>
    public string InstalledVersionText => L.F("Yüklü sürüm: {0}", InstalledVersion);

    /// <summary>Hint about where this copy is, and how updates reach it when it cannot
    /// replace itself. Empty when the copy updates normally.</summary>
    public string LocationText => _updater is { CanInstall: false }
        ? L.F("Bu kopya kendini güncelleyemiyor: {0}. Yeni sürümler indirme sayfasında.",
            _updater.Target.Reason)
        : "";

    /// <summary>True when <see cref="LocationText"/> has something to show.</summary>
    public bool HasLocationText => LocationText.Length > 0;

    /// <summary>True when this copy installs updates itself.</summary>
    public bool CanInstallHere => _updater?.CanInstall ?? false;

    /// <summary>Current operation's status string (checking/downloading/installing/ready/
    /// up to date/error detail).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorking), nameof(ShowBanner), nameof(ShowInstallButton),
        nameof(InstallButtonText), nameof(ShowRestartButton), nameof(ShowDownloadPageButton),
        nameof(IsStatusError), nameof(CanDismissBanner), nameof(IsChecking))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(InstallCommand))]
    public partial UpdateState State { get; private set; } = UpdateState.Idle;

    /// <summary>Latest check's available build; <c>null</c> when up to date / never
    /// checked / the check failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(AvailableVersion), nameof(BannerTitle),
        nameof(ChangelogPreview), nameof(HasChangelog), nameof(ShowBanner), nameof(ShowInstallButton),
        nameof(ShowDownloadPageButton))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    public partial UpdateCandidate? Candidate { get; private set; }

    /// <summary>One-line result of the last check ("Sürüm güncel: …", release number, …).
    /// Null until a check has run.</summary>
    [ObservableProperty]
    public partial string? CheckResultText { get; private set; }

    /// <summary>Install step status. Null when idle. Shown inside the banner.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? StatusText { get; private set; }

    /// <summary>Determinate download progress, 0..1 (drives a ProgressBar).</summary>
    [ObservableProperty]
    public partial double ProgressFraction { get; private set; }

    /// <summary>True while <see cref="ProgressFraction"/> is meaningless (verifying,
    /// installing, relaunching).</summary>
    [ObservableProperty]
    public partial bool ProgressIndeterminate { get; private set; }

    /// <summary>e.g. "Son denetim: 12 dk önce" / "Henüz denetlenmedi.".</summary>
    [ObservableProperty]
    public partial string LastCheckText { get; private set; } = "";

    /// <summary>True once the user dismissed the banner for this check result.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBanner))]
    public partial bool BannerDismissed { get; private set; }

    public bool HasUpdate => Candidate is not null;
    public string AvailableVersion => Candidate?.VersionText ?? "";
    public string BannerTitle => L.F("Yeni sürüm hazır: {0}", AvailableVersion);
    /// <summary>
    /// At most four changelog lines go into the banner preview.
    /// </summary>
    public string ChangelogPreview => Candidate is not null
        ? string.Join("\n", Candidate.ChangelogLines(4)) : "";
    public bool HasChangelog => ChangelogPreview.Length > 0;
    public bool HasStatus => !string.IsNullOrEmpty(StatusText);
    public bool IsChecking => State == UpdateState.Checking;
    public bool IsWorking => State is UpdateState.Downloading or UpdateState.Verifying
        or UpdateState.Installing;
    public bool IsStatusError => State == UpdateState.Failed;

    /// <summary>The in-app update notice: shown while a check found a build and it has not
    /// been dismissed, and stays up across the install's own progress and its
    /// restart-needed result so the user is never left without a visible outcome.</summary>
    public bool ShowBanner => (HasUpdate && !BannerDismissed)
        || IsWorking || State == UpdateState.InstalledNeedsRestart;

    /// <summary>The banner's update action: shown when there is a build to take, this copy
    /// can install itself, and no operation is mid-flight.</summary>
    public bool ShowInstallButton => HasUpdate && CanInstallHere
        && State is UpdateState.Idle or UpdateState.Available or UpdateState.Failed;

    /// <summary>"Güncelle", or "Yeniden dene" when the last install attempt failed.</summary>
    public string InstallButtonText => State == UpdateState.Failed
        ? L.T("Yeniden dene") : L.T("Güncelle");

    /// <summary>Banner's "Yeniden Başlat" button: shown when an install finished but the
    /// running copy still needs a restart to switch to the new version.</summary>
    public bool ShowRestartButton => State == UpdateState.InstalledNeedsRestart;

    /// <summary>"İndirme sayfası" button: for copies that cannot replace themselves (send
    /// the user to the downloads site instead).</summary>
    public bool ShowDownloadPageButton => HasUpdate && !CanInstallHere;

    /// <summary>The banner's dismiss (x) is allowed while nothing is in flight.</summary>
    public bool CanDismissBanner => State is UpdateState.Idle or UpdateState.Available
        or UpdateState.Failed;

    /// <summary>
    /// Manual checks are refused mid-install and while another check runs. The generated command
    /// re-queries this whenever State changes.
    /// </summary>
    bool CanCheck => IsSupported
        && State is UpdateState.Idle or UpdateState.Available or UpdateState.Failed;

    // --- commands -----------------------------------------------------------

    /// <summary>"Güncellemeleri Denetle": runs a check right away and records the check
    /// time. Ignores the automatic schedule - a manual check always runs.</summary>
    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => RunCheckAsync(silent: false);

    /// <summary>Starts the automatic routine once per process: a background check a short
    /// while after start, then periodic checks while the app is idle and a check is due.
    /// Manual re-checks stay the Updates page's job.</summary>
    public void StartAutomaticChecks()
    {
        // Guards against starting a second loop when the shell calls this more than once.
        if (_autoStarted || _updater is null) return;
        _autoStarted = true;
        // Fire-and-forget: the loop runs for the life of the process or until SkipAutoCheck is
        // set.
        _ = AutoCheckLoopAsync(_updater);
    }

    private async Task AutoCheckLoopAsync(Updater updater)
    {
        try
        {
            // Any exception in the loop ends it here. The task is discarded by the caller, so this
            // catch is its only handler.
            await Task.Delay(StartupDelay);
            // Clear what an earlier install left behind before checking again.
            await Task.Run(updater.CleanupLeftovers);
            // A check runs only while the app is idle and the schedule says one is due.
            while (!SkipAutoCheck)
            {
                // Checks are skipped while an install or manual check is in flight. The loop just
                // sleeps and looks again next round.
                if (State is UpdateState.Idle or UpdateState.Available
                    && UpdateSchedule.IsAutoCheckDue(_settings.Current, DateTimeOffset.Now))
                {
                    await RunCheckAsync(silent: true);
                }
                // The schedule, not this interval, decides whether a check is due. With the app
                // open for 20 hours, the loop wakes at about 8 s, 6 h 8 s, 12 h 8 s and 18 h 8 s.
                await Task.Delay(RecheckInterval);
            }
        }
        catch (Exception ex)
        {
            // A failed background check must never crash or disturb the app: log and stop.
            Console.Error.WriteLine("[vallevan] otomatik güncelleme denetimi durdu: " + ex.Message);
        }
    }

    private async Task RunCheckAsync(bool silent)
    {
        if (_updater is null) return;
        // Kept so a failed manual check can put back whatever state came before it. Otherwise a
        // failed re-check would hide an Available build behind a Checking state that never ends.
        var before = State;
        if (!silent)
        {
            State = UpdateState.Checking;
            CheckResultText = L.T("Denetleniyor…");
        }

        // The check runs off the UI thread. The await resumes on the UI context, so the property
        // setters below raise change notifications there.
        UpdateCheckResult result = await Task.Run(() => _updater.CheckAsync(CancellationToken.None));

        if (result.Status == UpdateCheckStatus.Failed)
        {
            // Background failures are only logged. They leave CheckResultText, the state and the
            // last check time untouched, so the next due check tries again.
            if (silent)
            {
                Console.Error.WriteLine("[vallevan] güncelleme denetlenemedi: " + result.Reason);
                return;
            }
            CheckResultText = result.Summary;
            State = before;
            return;
        }

        CheckResultText = result.Summary;

        // A different build than the one shown before brings a dismissed banner back.
        if (result.Candidate is { } candidate)
        {
            // Versions are compared rather than candidate objects, so the same release found again
            // keeps the banner dismissed. A first candidate, where the previous one was null,
            // always differs and brings the banner back.
            if (candidate.Version != Candidate?.Version) BannerDismissed = false;
            Candidate = candidate;
            // Other states, such as InstalledNeedsRestart or an install in progress, keep their
            // status. Only the candidate is refreshed.
            if (State is UpdateState.Idle or UpdateState.Checking or UpdateState.Failed)
            {
                State = UpdateState.Available;
                StatusText = null;
            }
        }
        else
        {
            Candidate = null;
            // Without a candidate, a shown update is withdrawn and the state returns to Idle.
            // InstalledNeedsRestart is left as it is.
            if (State is UpdateState.Checking or UpdateState.Available or UpdateState.Failed)
            {
                State = UpdateState.Idle;
                StatusText = null;
            }
        }

        // Record the check time only once the result is known.
        SaveLastCheck(DateTimeOffset.Now);
    }

    private void SaveLastCheck(DateTimeOffset at)
    {
        try
        {
            // A copy is edited and saved, so Current is not changed in place before Save succeeds.
            var s = _settings.Current.Clone();
            s.LastUpdateCheck = at;
            _settings.Save(s);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Ayar okunamıyor/yazılamıyor: işlevsel değil, denetim zaten sonuçlandı.
        }
        // Runs even when saving failed. The text then shows whatever Current still holds, which
        // may be the previous check time.
        RefreshLastCheckText();
    }

    private void RefreshLastCheckText()
    {
        var last = _settings.Current.LastUpdateCheck;
        LastCheckText = last is { } at
            ? L.F("Son denetim: {0}", TimeFormatter.Relative(at)) : L.T("Henüz denetlenmedi.");
    }

    /// <summary>
    /// Re-evaluated on State and Candidate changes, so the button disables itself as soon as an
    /// install starts.
    /// </summary>
    bool CanInstall => CanInstallHere && Candidate is not null
        && State is UpdateState.Idle or UpdateState.Available or UpdateState.Failed;

    /// <summary>"Güncelle": downloads + verifies + installs the candidate, then relaunches
    /// the new version when the install prepared one, or asks for a restart otherwise. A
    /// failed install ends as <see cref="UpdateState.Failed"/> with the real reason. Gated
    /// by <see cref="CanInstall"/>, so it never runs on copies that cannot install here.</summary>
    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // Snapshot of the candidate, so a background check replacing Candidate mid-install does
        // not change which build is installed.
        if (_updater is null || Candidate is not { } candidate) return;

        State = UpdateState.Downloading;
        StatusText = L.F("Vallevan {0} indiriliyor…", candidate.VersionText);
        ProgressFraction = 0;
        ProgressIndeterminate = false;
        // A .deb install may prompt for an administrator password. The installing status warns
        // about that.
        bool isDeb = _updater.Target.Kind == InstallKind.LinuxDeb;

        var progress = new Progress<UpdateProgress>(p =>
        {
            // Progress<T> posts each report through the context captured when it was built, here
            // the UI thread. Reports that arrive after the state has left Downloading/Verifying
            // are dropped, so a late download tick cannot overwrite a Failed or Installing status.
            if (State is not (UpdateState.Downloading or UpdateState.Verifying)) return;
            switch (p.Stage)
            {
                case UpdateStage.Downloading:
                    ProgressIndeterminate = false;
                    ProgressFraction = p.Fraction;
                    StatusText = L.F("İndiriliyor… {0} / {1}", SizeFormatter.Format(p.Done),
                        SizeFormatter.Format(p.Total));
                    break;
                case UpdateStage.Verifying:
                    ProgressIndeterminate = true;
                    StatusText = L.T("Doğrulanıyor (SHA-256)…");
                    break;
                default: // Installing
                    // The first report of any other stage moves the state to Installing. After
                    // that, the guard above ignores every further report.
                    State = UpdateState.Installing;
                    ProgressIndeterminate = true;
                    StatusText = isDeb
                        ? L.T("Kuruluyor… Yönetici parolası sorulabilir.")
                        : L.T("Kuruluyor…");
                    break;
            }
        });

        UpdateInstallResult result;
        try
        {
            result = await Task.Run(() =>
                _updater.InstallAsync(candidate, progress, CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Any exception becomes an ordinary failed result, so the state always ends as Failed
            // instead of staying at Downloading.
            result = UpdateInstallResult.Fail(L.F(
                "Güncelleme kurulamadı: beklenmeyen hata ({0}).", ex.Message));
        }

        if (!result.Success)
        {
            State = UpdateState.Failed;
            StatusText = result.Message;
            return;
        }

        // If the install prepared no executable to launch, the new files are in place but the
        // running copy stays until the user restarts.
        if (!result.RelaunchNow || result.RelaunchPath is null)
        {
            State = UpdateState.InstalledNeedsRestart;
            StatusText = L.F("{0} Yeni sürüme geçmek için Vallevan'ı yeniden başlatın.", result.Message);
            return;
        }

        State = UpdateState.Restarting;
        ProgressIndeterminate = true;
        StatusText = L.T("Vallevan yeniden başlatılıyor…");
        // Leaves the "restarting" message on screen for 1.2 s before the process exits.
        await Task.Delay(1200);

        // A non-null return is the reason the launch failed. In that case the app keeps running
        // and offers the restart path instead.
        var failure = Relauncher.Start(result.RelaunchPath);
        if (failure is not null)
        {
            State = UpdateState.InstalledNeedsRestart;
            StatusText = L.F("{0} Yeni sürüm başlatılamadı ({1}); Vallevan'ı kapatıp yeniden açın.",
                result.Message, failure);
            return;
        }
        // Only reached after the new process was started, so the app never exits without a
        // successor.
        Shutdown();
    }

    /// <summary>"Yeniden Başlat": starts the updated copy through the relauncher, then
    /// exits.</summary>
    [RelayCommand]
    private void Restart()
    {
        // Without an updater there is nothing to launch, and the button does nothing.
        var path = _updater?.Target.AppExecutable;
        if (path is null) return;

        var failure = Relauncher.Start(path);
        if (failure is not null)
        {
            // State is left unchanged, so the restart button stays available to try again.
            StatusText = L.F("Vallevan başlatılamadı ({0}); kapatıp yeniden açın.", failure);
            return;
        }
        Shutdown();
    }

    /// <summary>Opens the releases page in the default browser (fallback when this copy
    /// cannot replace itself): the downloads listing site.</summary>
    [RelayCommand]
    private void OpenReleasesPage()
    {
        const string url = "https://downloads.example/";
        // If no browser opens, the address is shown so the user can copy it.
        if (!ShellOpener.Open(url)) StatusText = L.F("Tarayıcı açılamadı; adres: {0}", url);
    }

    [RelayCommand]
    private void DismissBanner() => BannerDismissed = true;

    /// <summary>Closes the whole process so the waiting relauncher restarts the updated app.</summary>
    private static void Shutdown()
    {
        // Only a classic desktop lifetime can be shut down this way. Under any other lifetime the
        // call does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime d) d.Shutdown();
    }
}
