using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Localization;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// One paired phone on Vallevan's screen: the same summary the phone sent, put
/// into words. This view only SHOWS a summary the phone scanned, and it
/// suggests nothing.
/// </summary>
public sealed partial class PhoneCardViewModel : ObservableObject
{
    /// <summary>
    /// Builds every display string once, from the phone and the given time; nothing here refreshes
    /// later, so a new summary needs a new card, and only the history toggle changes afterward.
    /// </summary>
    public PhoneCardViewModel(PairedPhone phone, DateTimeOffset now)
    {
        Id = phone.Id;
        Name = phone.Name;
        PairedText = L.T($"Eşlendi: {phone.PairedAt.ToLocalTime():dd.MM.yyyy}");

        var latest = phone.Latest;
        HasSnapshot = latest != null;
        // Without a latest summary, the else branch fills every text with an empty string (the
        // score gets a dash), so bindings never see null.
        if (latest != null)
        {
            var s = latest.Snapshot;
            ReceivedText = L.T(
                $"Son özet {TimeFormatter.Relative(latest.ReceivedAt, now)} geldi ({latest.ReceivedAt.ToLocalTime():dd.MM.yyyy HH:mm})");

            // Invariant culture keeps the score digits the same whatever the user's regional
            // settings are.
            Score = s.HealthScore.ToString(CultureInfo.InvariantCulture);
            ScoreName = L.T($"Sağlık puanı: {s.HealthScore}/100");
            BandText = PhoneReport.BandText(s.HealthBand);
            // The band is matched as an exact string, so any band other than these two leaves both
            // flags false.
            IsGood = s.HealthBand == "good";
            IsAttention = s.HealthBand == "attention";
            // The two counts are joined with a comma, and a zero count is dropped: for example, 2
            // warnings and 0 suggestions give only the warning part, because OfType<string>
            // filters out the null entry.
            CountsText = s.WarningCount == 0 && s.SuggestionCount == 0
                ? L.T("Puanı düşüren bir konu yok")
                : string.Join(", ", new[]
                {
                    s.WarningCount > 0 ? L.T($"{s.WarningCount} uyarı") : null,
                    s.SuggestionCount > 0 ? L.T($"{s.SuggestionCount} öneri") : null,
                }.OfType<string>());

            Findings = s.Findings
                .Select(f => new PhoneFindingRowViewModel(f.IsWarning, f.Title))
                .ToList();
            // The PhoneReport helpers can return null for storage, battery and unused apps, and
            // each null gets its own fallback text here.
            StorageText = PhoneReport.StorageLine(s) ?? L.T("okunamadı");
            BatteryText = PhoneReport.BatteryLine(s) ?? L.T("okunamadı");
            ScanText = PhoneReport.ScanLine(s, now);
            UnusedText = PhoneReport.UnusedAppsLine(s) ?? L.T("kullanım erişimi yok");
            SystemText = PhoneReport.SystemLine(s);
        }
        else
        {
            ReceivedText = L.T("Henüz özet gelmedi. Telefonda: Ayarlar › Bilgisayara gönder › Şimdi gönder.");
            Score = "—";
            ScoreName = "";
            BandText = "";
            CountsText = "";
            Findings = [];
            StorageText = "";
            BatteryText = "";
            ScanText = "";
            UnusedText = "";
            SystemText = "";
        }

        // Newest first.
        History = phone.Snapshots.AsEnumerable().Reverse()
            .Select(PhoneReport.HistoryLine).ToList();
    }

    public string Id { get; }
    public string Name { get; }
    public string PairedText { get; }
    public bool HasSnapshot { get; }
    public string ReceivedText { get; }
    public string Score { get; }
    public string ScoreName { get; }
    public string RemoveName => L.T($"Eşlemeyi kaldır: {Name}");
    public string BandText { get; }
    public bool IsGood { get; }
    public bool IsAttention { get; }
    public string CountsText { get; }
    public IReadOnlyList<PhoneFindingRowViewModel> Findings { get; }
    /// <summary>
    /// Derived from the list built in the constructor, so it never changes after construction.
    /// </summary>
    public bool HasFindings => Findings.Count > 0;
    public string StorageText { get; }
    public string BatteryText { get; }
    public string ScanText { get; }
    public string UnusedText { get; }
    public string SystemText { get; }
    public IReadOnlyList<string> History { get; }

    /// <summary>The first summary in the history is the latest one.</summary>
    public bool HasHistory => History.Count > 1;

    /// <summary>
    /// The toolkit generates the ShowHistory property, and NotifyPropertyChangedFor also raises a
    /// change for HistoryButtonText so the button label follows the toggle.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HistoryButtonText))]
    private bool showHistory;

    /// <summary>
    /// The count covers every summary in the history, the latest one included.
    /// </summary>
    public string HistoryButtonText => ShowHistory
        ? L.T("Geçmişi gizle")
        : L.T($"Geçmiş ({History.Count})");

    /// <summary>
    /// The toolkit exposes this as ToggleHistoryCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ToggleHistory() => ShowHistory = !ShowHistory;
}
