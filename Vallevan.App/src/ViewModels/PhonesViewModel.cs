/*
 * Drives a phone-link page from a PhonesModule's PhoneLinkService. It mirrors the link status, the
 * pairing session, the paired phones and the firewall state into observable properties and
 * commands. Each of the service's three change events is posted to the UI thread and feeds one
 * refresh method. A one-second DispatcherTimer re-runs RefreshPairing so the countdown text keeps
 * moving. Firewall status is queried asynchronously on navigation, on status changes and after a
 * rule is added. Dispose must be called to stop the timer and unhook the handlers, because the
 * service's events keep a reference to this object.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.PhoneLink;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Telefonlar sayfası: telefon bağlantısının tek penceresi. Bağlantı
/// durumu, güvenlik duvarı kuralı, eşleme ve silme — hepsi burada.
/// </summary>
public sealed partial class PhonesViewModel : ViewModelBase, IDisposable
{
    public const string PageKey = "phones";

    private readonly PhonesModule _module;
    private readonly IDialogService _dialogs;
    private readonly CareEngine _engine;
    private readonly Action _openSettings;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds the phone name captured during the Confirming phase, so the later Paired message can
    /// still show it. StartPairing resets it, so a name from an earlier session never leaks into a
    /// new one.
    /// </summary>
    private string? _lastPairedName;

    public PhonesViewModel(PhonesModule module, IDialogService dialogs,
        CareEngine engine, Action openSettings)
    {
        _module = module;
        _dialogs = dialogs;
        _engine = engine;
        _openSettings = openSettings;

        // The timer is created stopped. RefreshPairing starts it only while the phase is
        // WaitingForPhone and stops it otherwise.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => RefreshPairing();

        // The handlers never set properties directly; each posts its refresh to
        // Dispatcher.UIThread.
        Link.StatusChanged += OnStatusChanged;
        Link.Pairing.Changed += OnPairingChanged;
        Link.Store.Changed += OnStoreChanged;

        // The firewall status is not fetched here. It is first loaded by OnNavigatedToAsync.
        RefreshStatus();
        RefreshPhones();
        RefreshPairing();
    }

    private PhoneLinkService Link => _module.Link;

    public ObservableCollection<PhoneCardViewModel> Phones { get; } = new();

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;
    public string PrivacyNote => PhoneReport.PrivacyNote;

    // --- Bağlantı ---

    [ObservableProperty] public partial bool IsEnabled { get; private set; }
    [ObservableProperty] public partial bool IsListening { get; private set; }
    [ObservableProperty] public partial bool HasLinkError { get; private set; }
    [ObservableProperty] public partial string? StatusText { get; private set; } = "";
    [ObservableProperty] public partial string? AddressText { get; private set; }
    [ObservableProperty] public partial string? OtherAddressesText { get; private set; }
    [ObservableProperty] public partial string? FingerprintText { get; private set; }
    public bool IsBusy => FirewallBusy;

    [ObservableProperty]
    public partial string? FirewallText { get; private set; }

    [ObservableProperty]
    public partial bool FirewallNeedsRule { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddFirewallRuleCommand))]
    public partial bool FirewallBusy { get; private set; }

    /// <summary>
    /// Set by both RefreshStatus and RefreshPairing with the same rule: the link is listening and
    /// no phone is in the Confirming phase.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartPairingCommand))]
    public partial bool CanPair { get; private set; }

    // --- Eşleme ---

    [ObservableProperty] public partial bool IsPairing { get; private set; }
    /// <summary>Ekranda üç-üç gösterilen hâli.</summary>
    [ObservableProperty] public partial string? PairCode { get; private set; }
    [ObservableProperty] public partial string? PairRemainingText { get; private set; }
    [ObservableProperty] public partial string? PairAttemptsText { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPairMessage))]
    public partial string? PairMessage { get; private set; }
    [ObservableProperty] public partial bool PairMessageIsError { get; private set; }

    public bool HasPairMessage => !string.IsNullOrEmpty(PairMessage);

    // --- Liste ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoPhones))]
    public partial bool HasPhones { get; private set; }

    public bool ShowNoPhones => !HasPhones;

    // --- Kısa bildirim ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    [ObservableProperty] public partial bool NoticeIsError { get; private set; }

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    public Task OnNavigatedToAsync()
    {
        RefreshStatus();
        RefreshPhones();

        // A non-null load note from the phone store is shown as an error notice. Navigating again
        // shows it again, even after it was dismissed.
        var load = Link.Store.LoadNote;
        if (load != null) SetNotice(load, true);

        // The synchronous refreshes have already run, so only the firewall query is left for the
        // caller to await.
        return RefreshFirewallAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => OnNavigatedToAsync();

    [RelayCommand]
    private void OpenSettings() => _openSettings?.Invoke();

    [RelayCommand(CanExecute = nameof(CanPair))]
    private void StartPairing()
    {
        // Clears the previous session's name and message before asking the service for a new code.
        _lastPairedName = null;
        PairMessage = null;

        var code = Link.StartPairing();
        // A null code means the service refused to start. The message covers both reasons it
        // states: the link is not listening, or a phone is awaiting confirmation.
        if (code is null)
        {
            SetPairMessage(L.T("Bağlantı dinlenmiyor ya da bir telefon için onay bekleniyor."), true);
        }

        // Runs even on failure, so the phase, the code text and the timer all match the service
        // afterwards.
        RefreshPairing();
    }

    [RelayCommand]
    private void CancelPairing()
    {
        Link.Pairing.Cancel();
        PairMessage = null;
        RefreshPairing();
    }

    [RelayCommand(CanExecute = nameof(CanAddFirewallRule))]
    private async Task AddFirewallRuleAsync()
    {
        var adapter = Link.Firewall;
        // Without a firewall adapter, the command returns silently.
        if (adapter is null) return;

        var confirmed = await _dialogs.ConfirmAsync(
            L.T("Güvenlik duvarı kuralı eklensin mi?"),
            adapter.DescribeAdd(Link.Port), L.T("Kural ekle"), destructive: false);
        if (!confirmed) return;

        // Setting busy disables the command through CanAddFirewallRule until the finally block
        // clears it.
        FirewallBusy = true;
        try
        {
            // A non-null rule counts as success and is recorded with an undo descriptor. A null
            // rule is recorded as a failure, with the service's warning as its message.
            var (rule, warning) = await Link.AddFirewallRuleAsync(CancellationToken.None);

            if (rule is not null)
            {
                var undo = PhonesModule.DescribeRuleAdded(rule);
                _engine?.RecordChange(_module, undo.Title, success: true, message: null, undo: undo);
                SetNotice(L.T("Kural eklendi. Değişiklikler sayfasından geri alabilirsiniz."), false);
            }
            else
            {
                _engine?.RecordChange(_module, L.T("Telefon bağlantısı için güvenlik duvarı kuralı eklenemedi"),
                    success: false, message: warning);
                SetNotice(warning ?? L.T("Kural eklenemedi."), true);
            }
        }
        catch (Exception ex)
        {
            // Exceptions only show the innermost exception's message. No change is recorded with
            // the engine in this case.
            SetNotice(L.T($"Kural eklenemedi: {ex.GetBaseException().Message}"), true);
        }
        finally
        {
            FirewallBusy = false;
        }

        // Runs after busy is cleared, so FirewallNeedsRule reflects whether a rule is still
        // needed.
        await RefreshFirewallAsync();
    }

    /// <summary>
    /// Both conditions must hold: no add is in progress, and the last status reported that a rule
    /// can be added.
    /// </summary>
    private bool CanAddFirewallRule() => !FirewallBusy && FirewallNeedsRule;

    [RelayCommand]
    private async Task RemovePhoneAsync(PhoneCardViewModel? card)
    {
        if (card is null) return;

        var confirmed = await _dialogs.ConfirmAsync(
            L.T("Eşleme kaldırılsın mı?"),
            L.T($"{card.Name} artık bu bilgisayara özet gönderemez; saklanan {card.History.Count} özet de silinir. " +
                $"Telefonda da Ayarlar › Bilgisayara gönder › Eşlemeyi kaldır'a basın."),
            L.T("Eşlemeyi kaldır"), destructive: true);
        if (!confirmed) return;

        // Remove returning false means the phone was already gone. Both outcomes are shown as a
        // non-error notice.
        SetNotice(Link.Store.Remove(card.Id)
            ? L.T($"{card.Name} kaldırıldı.")
            : L.T("Telefon zaten kaldırılmış."), false);

        RefreshPhones();
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    // --- Durum yenileme ---

    private void OnStatusChanged() => Dispatcher.UIThread.Post(() =>
    {
        RefreshStatus();
        // The firewall query is started without being awaited. Its result updates the properties
        // whenever it completes.
        _ = RefreshFirewallAsync();
    });

    private void OnPairingChanged() => Dispatcher.UIThread.Post(RefreshPairing);

    private void OnStoreChanged() => Dispatcher.UIThread.Post(RefreshPhones);

    private void RefreshStatus()
    {
        var status = Link.Status;
        IsEnabled = Link.IsEnabled;
        IsListening = status.State == PhoneLinkState.Listening;
        HasLinkError = status.State == PhoneLinkState.Error;
        AddressText = status.PrimaryAddress;
        // The first address is excluded because it is shown as PrimaryAddress. For example, with
        // addresses A, B and C, the text lists "B, C". With one address or none, the text is null.
        OtherAddressesText = status.AllAddresses.Count > 1
            ? L.T($"Başka yerel ağ adresleri: {string.Join(", ", status.AllAddresses.Skip(1))}")
            : null;
        FingerprintText = status.ShortFingerprint;
        StatusText = status.State switch
        {
            PhoneLinkState.Listening => L.T("Dinleniyor (yalnızca yerel ağ, TLS)."),
            PhoneLinkState.Error => status.Message ?? L.T("Dinlenemiyor."),
            _ => IsEnabled
                ? L.T("Bağlantı hazırlanıyor…")
                : L.T("Kapalı: hiçbir port açık değil. Ayarlar › Telefonlarım (yerel ağ)'dan açabilirsiniz."),
        };

        CanPair = IsListening && Link.Pairing.Phase != PairingPhase.Confirming;
    }

    private void RefreshPairing()
    {
        var session = Link.Pairing;
        var phase = session.Phase;
        // Only WaitingForPhone counts as pairing. During Confirming the attempts text is hidden
        // and the timer stops.
        IsPairing = phase == PairingPhase.WaitingForPhone;

        var code = session.Code;
        // The code is split after its third character: "123456" becomes "123 456". A code shorter
        // than three characters would throw in the range expression.
        PairCode = code is null ? null : $"{code[..3]} {code[3..]}";
        // The minutes are truncated from TotalMinutes and the seconds are zero-padded: 125 seconds
        // shows as "2:05".
        PairRemainingText = session.Remaining is { } remaining
            ? L.T($"Kalan süre {(int)remaining.TotalMinutes}:{remaining.Seconds:00}")
            : null;
        PairAttemptsText = IsPairing ? L.T($"Deneme hakkı: {session.AttemptsLeft}") : null;

        // Phases without a case here leave PairMessage as it was.
        switch (phase)
        {
            case PairingPhase.Confirming:
                _lastPairedName = session.PendingPhoneName;
                SetPairMessage(L.T($"{_lastPairedName} eklemek için onay bekliyor."), false);
                break;
            case PairingPhase.Paired:
                SetPairMessage(_lastPairedName is not null
                    ? L.T($"Telefon eklendi: {_lastPairedName}.") : L.T("Telefon eklendi."), false);
                break;
            case PairingPhase.Rejected:
                SetPairMessage(L.T("Telefon eklenmedi (reddedildi ya da 2 dakikada yanıt verilmedi)."), true);
                break;
            case PairingPhase.Expired:
                SetPairMessage(L.T("Kodun süresi doldu. Yeni kod oluşturun."), true);
                break;
            case PairingPhase.Locked:
                SetPairMessage(L.T("5 yanlış deneme: kod geçersiz oldu. Yeni kod oluşturun."), true);
                break;
        }

        // Reads Link.Status directly instead of IsListening, so the result is correct even if
        // RefreshStatus has not run yet.
        CanPair = Link.Status.State == PhoneLinkState.Listening &&
                  phase != PairingPhase.Confirming;

        // Geri sayım yalnızca eşleme açıkken akar; başka hiçbir zaman.
        if (IsPairing && !_timer.IsEnabled) _timer.Start();
        if (!IsPairing && _timer.IsEnabled) _timer.Stop();
    }

    private void RefreshPhones()
    {
        var now = DateTimeOffset.Now;
        // Remembers which cards had their history expanded, because the list is rebuilt from
        // scratch below.
        var expanded = Phones.Where(p => p.ShowHistory).Select(p => p.Id).ToHashSet();

        Phones.Clear();
        // The most recently active phone comes first. A phone with no report sorts by its pairing
        // time, so a phone paired today ranks above one whose last report was yesterday.
        foreach (var phone in Link.Store.Phones
                     .OrderByDescending(p => p.Latest?.ReceivedAt ?? p.PairedAt))
        {
            Phones.Add(new PhoneCardViewModel(phone, now) { ShowHistory = expanded.Contains(phone.Id) });
        }

        HasPhones = Phones.Count > 0;
    }

    private async Task RefreshFirewallAsync()
    {
        // With the link disabled, no query is made. The firewall text is cleared and the add
        // command is disabled.
        if (!Link.IsEnabled)
        {
            FirewallText = null;
            FirewallNeedsRule = false;
            // FirewallNeedsRule carries no NotifyCanExecuteChangedFor, so the command's CanExecute
            // is refreshed by hand after every change to it.
            AddFirewallRuleCommand.NotifyCanExecuteChanged();
            return;
        }

        var status = await Link.GetFirewallStatusAsync(CancellationToken.None);
        FirewallText = status.Text;
        FirewallNeedsRule = status.CanAdd;
        AddFirewallRuleCommand.NotifyCanExecuteChanged();
    }

    private void SetPairMessage(string text, bool error)
    {
        PairMessage = text;
        PairMessageIsError = error;
    }

    private void SetNotice(string text, bool error)
    {
        Notice = text;
        NoticeIsError = error;
    }

    public void Dispose()
    {
        // Detaches from the same three events subscribed in the constructor. Until this runs, the
        // service keeps this object reachable and posts refreshes to it.
        _timer.Stop();
        Link.StatusChanged -= OnStatusChanged;
        Link.Pairing.Changed -= OnPairingChanged;
        Link.Store.Changed -= OnStoreChanged;
    }
}
