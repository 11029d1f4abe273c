/*
 * Runs an installer through InstallMonitorSession and moves a single Step value from Ready through
 * Working to Done or Failed. The constructor checks the installer first. If that check reports a
 * problem, the model starts in Failed with that text, so Start does nothing. StartAsync runs the
 * session on the thread pool and turns progress reports into stage and status texts. When the run
 * ends, it fills either the result text and program list or the error text. Close and Cancel share
 * one CancellationTokenSource.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;
using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Platform;

namespace Vallevan.App.ViewModels;

/// <summary>
/// "Kurulumu izle": bir kurulum dosyasının <see cref="InstallMonitorSession"/>
/// ile çalıştırıldığı ekranın durumu. Her aşama metinle de anlatılır.
/// </summary>
public partial class InstallMonitorViewModel : ViewModelBase
{
    private readonly InstallMonitorSession _session;
    /// <summary>
    /// Shared by Close, Cancel and the running session, so either method can stop an active run.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public InstallMonitorViewModel(InstallMonitorSession session, string installer)
    {
        _session = session;
        InstallerPath = installer;
        InstallerName = WinPath.FileName(installer);
        // A non-null return is taken as the message to show.
        var problem = session.Check(installer);
        if (problem != null)
        {
            ErrorText = problem;
            Step = InstallMonitorStep.Failed;
        }
    }

    public event Action? CloseRequested;

    public string Title => L.T("Kurulumu izle");

    public string InstallerPath { get; }
    public string InstallerName { get; }

    /// <summary>
    /// Each change also raises notifications for the derived flags, so bindings on IsReady,
    /// IsWorking, IsDone, IsFailed and ShowClose refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsWorking), nameof(IsDone), nameof(IsFailed), nameof(ShowClose))]
    public partial InstallMonitorStep Step { get; private set; } = InstallMonitorStep.Ready;

    public bool IsReady => Step == InstallMonitorStep.Ready;
    public bool IsWorking => Step == InstallMonitorStep.Working;
    public bool IsDone => Step == InstallMonitorStep.Done;
    public bool IsFailed => Step == InstallMonitorStep.Failed;
    public bool ShowClose => Step is InstallMonitorStep.Done or InstallMonitorStep.Failed;

    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial string? StageText { get; private set; }
    [ObservableProperty] public partial string? ResultText { get; private set; }
    [ObservableProperty] public partial string? ErrorText { get; private set; }
    public ObservableCollection<string> Programs { get; } = [];

    /// <summary>Başlamadan önce okunan adımlar.</summary>
    public IReadOnlyList<string> Steps { get; } =
    [
        L.T("Vallevan önce Program Files, ProgramData, AppData, Başlat menüsü, masaüstü, kayıt defteri, servisler, zamanlanmış görevler ve güvenlik duvarı kurallarının durumunu kaydeder (dosyaların içeriği değil; ad, boyut ve zaman)."),
        L.T("Sonra kurulum dosyası açılır; pencerelerindeki adımları tamamlayın. Vallevan, kurulum ve açtığı bütün alt süreçler bitene kadar bekler."),
        L.T("Kurulum bitince durum yeniden kaydedilir; eklenenler yeni programın kurulum kaydına yazılır. Programı Vallevan ile kaldırırken bu kayıttaki her şey de silinir (güvenlik kurallarıyla)."),
        L.T("İzleme sırasında başka program kurmayın ve büyük dosya işlemleri yapmayın: kurulumdan bağımsız değişiklikler de kayda karışabilir."),
    ];

    [RelayCommand]
    private async Task StartAsync()
    {
        // Stops a second start, and any start after the constructor already failed the check.
        if (!IsReady)
            return;
        Step = InstallMonitorStep.Working;
        StatusText = L.T("Hazırlanıyor…");
        // Progress<T> captures the synchronization context current at construction and posts each
        // report there, so these property updates run on the calling thread rather than the
        // worker.
        var progress = new Progress<InstallMonitorProgress>(p =>
        {
            // Any stage other than Before or Installing is shown as the third step.
            StageText = p.Stage switch
            {
                InstallMonitorStage.Before => L.T("1 / 3 · Kurulumdan önce"),
                InstallMonitorStage.Installing => L.T("2 / 3 · Kurulum"),
                _ => L.T("3 / 3 · Kurulumdan sonra"),
            };
            StatusText = p.Text;
        });
        try
        {
            // Task.Run keeps the session's work off the calling thread. The token lets Close or
            // Cancel abort it. After cancellation, the catch below leaves Step at Working and sets
            // no error.
            var result = await Task.Run(
                () => _session.RunAsync(InstallerPath, progress, _cts.Token));
            if (!result.Success)
            {
                ErrorText = result.Message;
                Step = InstallMonitorStep.Failed;
                return;
            }
            ResultText = result.Message;
            // Programs marked as updated get a suffix. For example, an updated "Foo" is listed as
            // "Foo (güncellendi)".
            foreach (var program in result.Log.Programs)
                Programs.Add(program.Updated
                    ? L.T($"{program.DisplayName} (güncellendi)")
                    : program.DisplayName);
            Step = InstallMonitorStep.Done;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends the run as Failed, showing its message.
            ErrorText = L.T($"Beklenmeyen hata: {ex.Message}");
            Step = InstallMonitorStep.Failed;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Cancels first so that a running session is asked to stop before listeners close the
        // screen.
        _cts.Cancel();
        CloseRequested?.Invoke();
    }

    /// <summary>Çalışan izlemeyi iptal eder.</summary>
    public void Cancel() => _cts.Cancel();
}
