using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Network;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// DNS ölçüm ve ayar ekranı: bilinen sağlayıcıları test eder ve sonuçları karşılaştırır.
/// Beğenilen DNS onaydan sonra ayarlanabilir; otomatiğe ya da önceki ayara dönülebilir.
/// </summary>
public partial class DnsViewModel : ViewModelBase
{
    /// <summary>
    /// Every read, test and change goes through this module. When the optional engine is null,
    /// changes are still applied, but ChangeAsync does not record them.
    /// </summary>
    private readonly DnsModule _module;
    private readonly IDialogService _dialogs;
    private readonly CareEngine? _engine;
    /// <summary>
    /// StartAsync replaces this source on each run, and Cancel is its only other user. Because
    /// Cancel is enabled only while IsRunning, the previous source is idle by the time StartAsync
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// This stays null until a test completes. ApplyState rebuilds the rows and the recommendation
    /// from it only when it is set, so reading the state before any test leaves the result list
    /// empty.
    /// </summary>
    private DnsBenchmarkReport? _report;
    /// <summary>
    /// The last state passed to ApplyState. CanResetToAutomatic and ConnectionBullets read it, so
    /// both behave as if no connections exist until the first successful read.
    /// </summary>
    private DnsSystemState? _state;

    public ObservableCollection<DnsResultRowViewModel> Rows { get; } = new();

    public DnsViewModel(DnsModule module, IDialogService dialogs, CareEngine? engine = null)
    {
        _module = module;
        _dialogs = dialogs;
        _engine = engine;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;

    /// <summary>Testin gizlilik notu.</summary>
    public string PrivacyNote => DnsModule.PrivacyNote;

    /// <summary>
    /// The text is rebuilt from the module options on every read. For example, Rounds = 3 with 10
    /// domains renders as "3 tur × 10".
    /// </summary>
    public string MethodText => L.T(
        $"Her sunucuya {_module.Options.Rounds} tur × {_module.Options.Domains.Count} popüler ad + turda {_module.Options.RandomNamesPerRound} rastgele (önbellekte olamayacak) ad; zaman aşımı {_module.Options.Timeout.TotalSeconds:0} sn. Sıralama medyana göre, başarısız sorgular zaman aşımı kadar ceza alır.");

    /// <summary>Onay sormadan DNS değiştirir.</summary>
    public bool SkipConfirmation { get; set; }

    // ---- Test durumu

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(ShowEmpty))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CancelCommand),
        nameof(ResetToAutomaticCommand), nameof(UndoCommand), nameof(UseRecommendedCommand))]
    private bool _isRunning;

    /// <summary>DNS ayarı kaydediliyor, uygulanıyor ya da geri alınıyor.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(ResetToAutomaticCommand),
        nameof(UndoCommand), nameof(UseRecommendedCommand))]
    private bool _isChanging;

    /// <summary>
    /// Every command guard and the per-row use predicate check this, so a benchmark and a DNS
    /// change can never run at the same time.
    /// </summary>
    public bool IsBusy => IsRunning || IsChanging;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _progressIndeterminate = true;

    [ObservableProperty]
    private string _progressText = L.T("Okunuyor…");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _hasResults;

    public bool ShowEmpty => !HasResults && !IsRunning;

    [ObservableProperty]
    private string? _infoText;

    // ---- Şu an (bağlantı üzerinden) sorulan sunucular

    [ObservableProperty]
    private string _currentText = L.T("Şu an kullanılan DNS okunuyor…");

    /// <summary>Etkin bağlantıların kendi DNS'leri.</summary>
    [ObservableProperty]
    private string? _connectionsText;

    /// <summary>
    /// Only ApplyState sets this, from the system state. It starts false, so every change command
    /// stays disabled until a state has been read.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetToAutomaticCommand),
        nameof(UndoCommand), nameof(UseRecommendedCommand))]
    private bool _canChange;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCannotChangeReason))]
    private string? _cannotChangeReason;

    public bool HasCannotChangeReason => !string.IsNullOrEmpty(CannotChangeReason);

    /// <summary>
    /// UpdatePrevious writes this. A non-empty value enables Undo through HasPrevious.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPrevious)),
     NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    private string? _previousText;

    public bool HasPrevious => !string.IsNullOrEmpty(PreviousText);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarnings))]
    private string? _warningsText;

    public bool HasWarnings => !string.IsNullOrEmpty(WarningsText);

    // ---- Öneri

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRecommendationText), nameof(IsFastEnough))]
    private string? _recommendationText;

    public bool HasRecommendationText => !string.IsNullOrEmpty(RecommendationText);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFastEnough)),
     NotifyCanExecuteChangedFor(nameof(UseRecommendedCommand))]
    private bool _hasSuggestion;

    /// <summary>Öneri metni var ama önerilen sunucu yok: mevcut DNS yeterince hızlı.</summary>
    public bool IsFastEnough => HasRecommendationText && !HasSuggestion;

    // ---- Bildirimler

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    [ObservableProperty]
    private bool _noticeIsError;

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public async Task OnNavigatedToAsync()
    {
        // Returning early avoids overwriting the state that a running test or change will apply
        // when it finishes.
        if (IsBusy)
        {
            return;
        }

        try
        {
            var state = await Task.Run(() => _module.ReadStateAsync(CancellationToken.None));
            // This re-checks after the await, because a test or change may have started while the
            // read ran on the thread pool.
            if (!IsBusy)
            {
                ApplyState(state);
            }
        }
        catch (Exception ex)
        {
            // Errors are only shown in the UI, never rethrown, because navigation must not fail.
            CurrentText = L.T("Şu an kullanılan DNS okunamadı.");
            SetNotice(L.T($"DNS ayarı okunamadı: {ex.GetBaseException().Message}"), true);
        }
    }

    private bool CanStart => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // The old source is disposed before it is replaced, so repeated runs do not leak sources.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        Notice = null;
        ProgressIndeterminate = true;
        ProgressValue = 0;
        ProgressText = L.T("Test başlıyor…");
        // Setting IsRunning disables Start and the change commands through the generated
        // notifications. The row commands are not in that list, so they are refreshed by hand.
        IsRunning = true;
        RefreshRowCommands();
        // Progress<T> posts its callbacks to the context it was created on, here the UI thread.
        // Reports that arrive after the run has ended are dropped, so they cannot overwrite the
        // final text.
        var progress = new Progress<DnsBenchmarkProgress>(p =>
        {
            if (!IsRunning)
            {
                return;
            }

            ProgressIndeterminate = false;
            // Fraction is scaled to a percentage, so 0.25 shows as 25.
            ProgressValue = p.Fraction * 100;
            ProgressText = L.T($"{p.ResolversDone}/{p.ResolversTotal} sunucu tamamlandı · {p.Current}");
        });

        try
        {
            // The token is also passed to Task.Run. If cancellation happens before the work
            // starts, OperationCanceledException is thrown and reported as a cancelled test.
            var result = await Task.Run(() => _module.RunTestAsync(progress, ct), ct);
            _report = result.Report;
            // The query count is an estimate, not a measured number: resolvers times queries per
            // resolver. For example, 12 × 40 = 480.
            var queries = result.Report.Results.Count * _module.Options.QueriesPerResolver;
            InfoText = L.T($"{TimeFormatter.Duration(result.Report.Duration)} sürdü · {result.Report.Results.Count} sunucu, {queries} sorgu");
            // _report is assigned first, so ApplyState builds the rows and the recommendation from
            // this new report.
            ApplyState(result.State);
        }
        catch (OperationCanceledException)
        {
            SetNotice(L.T("Test iptal edildi."), false);
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"Test sırasında beklenmeyen bir hata oluştu: {ex.GetBaseException().Message}"), true);
        }
        finally
        {
            // This runs on success, cancel and failure alike, so the commands are always
            // re-enabled.
            IsRunning = false;
            RefreshRowCommands();
        }
    }

    /// <summary>
    /// Cancel only signals the token. StartAsync's catch block shows the cancellation notice.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    // ---- Ayar eylemleri

    private bool CanChangeNow => CanChange && !IsBusy;

    /// <summary>
    /// This is false when no state has been read. It is also false when every connection is already
    /// automatic, and All is true for an empty list, so zero connections also disables reset.
    /// </summary>
    private bool CanResetToAutomatic =>
        CanChangeNow && _state is { } st && !st.Connections.All(c => c.IsAutomatic);

    private bool CanUndo => CanChangeNow && HasPrevious;

    private bool CanUseRecommended => CanChangeNow && HasSuggestion;

    [RelayCommand(CanExecute = nameof(CanUseRecommended))]
    private Task UseRecommendedAsync()
    {
        // The suggested target is matched to a row by address text. If no row matches, the command
        // does nothing.
        var suggested = _report?.Recommendation.Suggested;
        var row = suggested is null
            ? null
            : Rows.FirstOrDefault(r => r.Address == suggested.Target.AddressText);
        return row is null ? Task.CompletedTask : UseAsync(row);
    }

    /// <summary>Bu sunucu adresine geçilir: sağlayıcısı biliniyorsa onun öneri ikilisi alınır.</summary>
    internal async Task UseAsync(DnsResultRowViewModel row)
    {
        // Row commands call this method directly, so it repeats the busy and can-change guards
        // itself.
        if (IsBusy || !CanChange)
        {
            return;
        }

        // Rows without a provider id, or whose id is not found, are ignored silently. Only known
        // providers can be applied.
        if (row.Stats.Target.ProviderId is not { } providerId
            || DnsProviders.Find(providerId) is not { } provider)
        {
            return;
        }

        // The same server list is shown in the confirmation dialog and passed to the module, so
        // the user confirms exactly what gets applied.
        var servers = provider.ServersStartingWith(row.Address);
        // The filter warning is translated separately and appended after the translated body.
        // Unfiltered providers add nothing.
        var filterNote = provider.Filter switch
        {
            DnsFilter.Ads => "\n\n" + L.T(
                "Bu sunucu reklam ve izleyici alan adlarını engeller; bazı siteler ya da uygulamalar düzgün çalışmayabilir."),
            DnsFilter.Family => "\n\n" + L.T("Bu sunucu zararlı yazılım ve yetişkin içerikli siteleri engeller."),
            DnsFilter.Malware => "\n\n" + L.T("Bu sunucu bilinen zararlı alan adlarını engeller."),
            _ => "",
        };
        // When SkipConfirmation is set, the condition short-circuits and the dialog is never
        // shown.
        if (!SkipConfirmation && !await _dialogs.ConfirmAsync(
                L.T("DNS değiştirilsin mi?"),
                L.T($"{provider.Name} ({string.Join(", ", servers)}) şu bağlantılarda kullanılacak:\n{ConnectionBullets()}\n\nÖnceki ayar kaydedilir; \"Geri al\" ya da \"Otomatiğe (DHCP) dön\" ile dönebilirsiniz. Bağlantı bir an kesilebilir.") + filterNote,
                L.T("DNS'i değiştir"), destructive: false))
        {
            return;
        }

        // ChangeAsync manages the busy flag, the notice, recording and the state refresh for this
        // change.
        await ChangeAsync(
            ct => _module.UseAsync(servers, provider.Name, ct),
            L.T("DNS değiştiriliyor…"),
            L.T($"DNS {provider.Name} olarak değiştirildi ({string.Join(", ", servers)})"));
    }

    [RelayCommand(CanExecute = nameof(CanResetToAutomatic))]
    private async Task ResetToAutomaticAsync()
    {
        if (!SkipConfirmation && !await _dialogs.ConfirmAsync(
                L.T("Otomatik DNS'e dönülsün mü?"),
                L.T($"Şu bağlantılar DNS'i yeniden ağdan (DHCP, genelde modem) alacak:\n{ConnectionBullets()}\n\nBağlantı bir an kesilebilir."),
                L.T("Otomatiğe dön"), destructive: false))
        {
            return;
        }

        await ChangeAsync(
            ct => _module.ResetToAutomaticAsync(ct),
            L.T("Otomatik DNS'e dönülüyor…"),
            L.T("DNS otomatiğe (DHCP) döndürüldü"));
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync()
    {
        // The details come from SavedPrevious before the dialog opens, so the user sees the
        // entries that UndoAsync restores.
        var details = string.Join("\n", _module.SavedPrevious.Select(p => "• " + p.Label + ": " + p.Describe()));
        if (!SkipConfirmation && !await _dialogs.ConfirmAsync(
                L.T("Önceki DNS ayarına dönülsün mü?"),
                L.T($"Vallevan'ın değiştirmeden önce kaydettiği ayar geri yüklenecek:\n{details}\n\nBağlantı bir an kesilebilir."),
                L.T("Geri al"), destructive: false))
        {
            return;
        }

        await ChangeAsync(
            ct => _module.UndoAsync(ct),
            L.T("Önceki ayara dönülüyor…"),
            L.T("DNS Vallevan'tan önceki ayarına döndürüldü"));
    }

    /// <summary>
    /// All three change actions share this path. It passes CancellationToken.None, so a change
    /// always runs to completion; Cancel is tied only to IsRunning.
    /// </summary>
    private async Task ChangeAsync(Func<CancellationToken, Task<DnsChangeOutcome>> change,
        string progressText, string title)
    {
        Notice = null;
        ProgressIndeterminate = true;
        ProgressText = progressText;
        IsChanging = true;
        RefreshRowCommands();

        try
        {
            var outcome = await change(CancellationToken.None);
            // A failed outcome is shown as an error notice, but it does not throw.
            SetNotice(outcome.Message, !outcome.Success);

            // An outcome is recorded only when it carries a before-state. A failure that still has
            // Before is recorded with Success set to false.
            if (outcome.Before != null)
            {
                _engine?.RecordChange(_module, title, outcome.Success, outcome.Message,
                    _module.DescribeChange(outcome, title));
            }

            // If the outcome carries a fresh state, everything is refreshed. Otherwise only the
            // previous-setting text is updated, because SavedPrevious may have changed.
            if (outcome.State is { } state)
            {
                ApplyState(state);
            }
            else
            {
                UpdatePrevious();
            }
        }
        catch (Exception ex)
        {
            SetNotice(L.T($"DNS değiştirilemedi: {ex.GetBaseException().Message}"), true);
        }
        finally
        {
            // IsChanging is cleared in finally, so commands come back even after an exception.
            IsChanging = false;
            RefreshRowCommands();
        }
    }

    /// <summary>Onayda gösterilen, bağlantı başına satırlar: şu an hangi DNS'in kullanıldığı.</summary>
    private string ConnectionBullets()
    {
        // The property pattern rejects both a null state and an empty connection list, and falls
        // back to a single placeholder bullet.
        return _state is { Connections.Count: > 0 }
            ? string.Join("\n", _state.Connections.Select(c => L.T($"• {c.Label} — şu an {c.Describe()}")))
            : "• " + L.T("(etkin bağlantı okunamadı)");
    }

    /// <summary>
    /// Navigation, a finished test and a finished change all call this. It is the single place
    /// where the system state reaches the UI.
    /// </summary>
    private void ApplyState(DnsSystemState state)
    {
        _state = state;
        var localText = state.LocalResolvers.Count > 0
            ? "  " + L.T($"(yerel önbellek {string.Join(", ", state.LocalResolvers)} üzerinden)")
            : "";
        // If no servers were read, the unreadable message is shown even when connections exist.
        CurrentText = state.Servers.Count == 0
            ? L.T("Şu an kullanılan DNS okunamadı.")
            : state.ServersText + localText;
        ConnectionsText = state.Connections.Count == 0
            ? null
            : string.Join("\n", state.Connections.Select(c => $"{c.Label}: {c.Describe()} · {state.Mechanism}"));

        CanChange = state.CanChange;
        // The reason is cleared whenever changing is allowed, so a stale reason cannot linger.
        CannotChangeReason = state.CanChange ? null : state.CannotChangeReason;
        WarningsText = state.Warnings.Count == 0 ? null : string.Join("\n", state.Warnings);
        UpdatePrevious();

        // WithCurrent re-evaluates the stored report against the new state, so rows and the
        // recommendation reflect the DNS now in use rather than the DNS at test time.
        if (_report is { } report)
        {
            _report = report.WithCurrent(state);
            Rows.Clear();
            foreach (var stats in _report.Results)
            {
                // Each row gets UseAsync as its action and a predicate over this view model's
                // flags. That is why RefreshRowCommands must notify the rows whenever those flags
                // change.
                Rows.Add(new DnsResultRowViewModel(stats, UseAsync, () => CanChange && !IsBusy));
            }
            HasResults = Rows.Count > 0;
            RecommendationText = _report.Recommendation.Text;
            HasSuggestion = _report.Recommendation.HasSuggestion;
        }

        RefreshRowCommands();
    }

    private void UpdatePrevious()
    {
        var previous = _module.SavedPrevious;
        if (previous.Count == 0)
        {
            PreviousText = null;
            return;
        }
        var text = string.Join(" · ", previous.Select(p => p.Label + ": " + p.Describe()));
        // Max over nullable timestamps ignores nulls. It yields null only when every entry lacks
        // SavedAt, and in that case the time suffix is left out.
        var savedAt = previous.Max(p => p.SavedAt);
        var when = savedAt is { } at ? " " + L.T($"(kaydedildi {at.ToLocalTime():dd.MM.yyyy HH:mm})") : "";
        PreviousText = L.T($"Vallevan'tan önceki ayar: {text}") + when;
    }

    /// <summary>Komutların yürütülebilirliğini değişiklik durumuyla yeniler.</summary>
    private void RefreshRowCommands()
    {
        // Row commands depend on CanChange and IsBusy, but the generated notifications do not
        // reach them, so each row is notified here.
        foreach (var row in Rows)
        {
            row.UseCommand.NotifyCanExecuteChanged();
        }
        // ResetToAutomatic also depends on _state, which is a plain field and raises no change
        // notification of its own.
        ResetToAutomaticCommand.NotifyCanExecuteChanged();
    }

    private void SetNotice(string text, bool error)
    {
        // The error flag is set before the text, so when the notice appears the view already has
        // the right styling.
        NoticeIsError = error;
        Notice = text;
    }
}
