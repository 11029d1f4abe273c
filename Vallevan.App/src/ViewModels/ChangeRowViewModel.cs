using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Journal'deki bir değişikliğin (<see cref="JournalEntry"/>) arayüzdeki satırı:
/// biçimlenmiş metinler + kendi geri al komutu. Onay kutusu <see cref="IsSelected"/>.
/// </summary>
public partial class ChangeRowViewModel : ObservableObject
{
    private readonly Func<ChangeRowViewModel, Task> _undo;
    private readonly Func<bool> _canRun;

    /// <summary>
    /// undo receives this row so one owner delegate can serve every row; canRun is shared state,
    /// such as another undo already being in progress.
    /// </summary>
    public ChangeRowViewModel(JournalEntry entry, Func<ChangeRowViewModel, Task> undo, Func<bool> canRun)
    {
        Entry = entry;
        _undo = undo;
        _canRun = canRun;
    }

    /// <summary>Arkasındaki günlük kaydı.</summary>
    public JournalEntry Entry { get; }

    /// <summary>Satırın üstündeki başlık — "Güç planı → Yüksek Performans".</summary>
    public string Title => Entry.Title;

    /// <summary>Modülün adı; ad yoksa kimliği (ör. "powerplan").</summary>
    public string ModuleName => string.IsNullOrEmpty(Entry.ModuleName) ? Entry.ModuleId : Entry.ModuleName;

    /// <summary>Saat metni, yerel saat ve kültüre göre ("14:32").</summary>
    public string TimeText => Entry.At.ToLocalTime().ToString("t", L.Culture);

    /// <summary>Değişikliğin türünün yerelleştirilmiş adı.</summary>
    public string KindText => Entry.Kind.DisplayName();

    /// <summary>Kaydın kimliği.</summary>
    public string IdText => Entry.Id;

    /// <summary>Bu değişiklik geri alındı mı?</summary>
    public bool IsUndone => Entry.IsUndone;

    /// <summary>Başarısız uygulanmış ama zaten geri alınmış olmayan kayıt.</summary>
    public bool IsFailed => !Entry.Success && !Entry.IsUndone;

    /// <summary>
    /// Applied and IsFailed are mutually exclusive, and both are false once the entry is undone.
    /// </summary>
    public bool IsApplied => Entry.Success && !Entry.IsUndone;

    /// <summary>Bu kayıt geri alınabilir mi?</summary>
    public bool CanUndo => Entry.CanUndo;

    /// <summary>Geri alım koruma seviyesini düşürür mü?</summary>
    public bool LowersProtection => Entry.CanUndo && Entry.UndoLowersProtection;

    /// <summary>Durum metni: "geri alındı" + tarih, başarısız, uygulandı.</summary>
    public string StatusText
    {
        get
        {
            // An undo time takes precedence over success or failure, so an undone failed entry
            // still reads "undone" with its local date and time.
            if (Entry.UndoneAt is { } undone) return L.T($"geri alındı · {undone.ToLocalTime():dd.MM HH:mm}");
            return L.T(Entry.Success ? "uygulandı" : "başarısız");
        }
    }

    /// <summary>Onay kutusunun UI Automation adı.</summary>
    public string CheckName => L.T($"Seç: {Title}");

    /// <summary>Geri al düğmesinin UI Automation adı.</summary>
    public string UndoName => L.T($"Geri al: {Title}");

    /// <summary>Başarısızlığın kısa açıklaması veya ön-görüntünün snapshot özeti.</summary>
    public string? DetailText
    {
        get
        {
            var parts = new List<string>();
            // Failure messages are always shown; on success the message is kept only for the
            // "snapshot" module, whose message holds the snapshot summary itself.
            if (!string.IsNullOrWhiteSpace(Entry.Message) && (!Entry.Success || Entry.ModuleId == "snapshot"))
                parts.Add(Entry.Message!);
            if (!Entry.Reversible && Entry.Success && !string.IsNullOrWhiteSpace(Entry.UndoNote))
                parts.Add(L.T($"Geri alınamaz: {Entry.UndoNote}"));
            // Ön-görüntü snapshot'ı da gösterilir. Zaten Message'a yazılan snapshot
            // özeti tekrar edilmez.
            if (Entry.Snapshot is { Length: > 0 } snapshot
                && Entry.ModuleId != "snapshot"
                && Entry.SnapshotStatus != SnapshotStatus.Failed)
                parts.Add(snapshot);
            // Null rather than an empty string when nothing applies, so HasDetail is false and the
            // detail line stays hidden.
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public bool HasDetail => !string.IsNullOrEmpty(DetailText);

    // ---- Seçim (onay kutusu) ------------------------------------------------

    /// <summary>Toplu geri alma için seçili mi?</summary>
    [ObservableProperty]
    private bool _isSelected;

    // ---- Geri alma ------------------------------------------------

    /// <summary>Bu satır için geri alma sürüyor mu? (Düğme burada kilitlenir.)</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    private bool _isRunning;

    /// <summary>
    /// The shared _canRun gate is queried on every CanExecute check, so the owner must raise
    /// UndoCommand's CanExecuteChanged itself when that gate changes; only IsRunning raises it from
    /// here.
    /// </summary>
    private bool CanRunUndo => CanUndo && !IsRunning && _canRun();

    /// <summary>
    /// The command only forwards the row to the owner's undo delegate; setting IsRunning around the
    /// call is left to that delegate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunUndo))]
    private Task UndoAsync() => _undo(this);
}

/// <summary>Günlük grubu: tarih başlığı + o gündeki satırlar.</summary>
public sealed class ChangeDayViewModel
{
    public ChangeDayViewModel(string header, IReadOnlyList<ChangeRowViewModel> rows)
    {
        Header = header;
        Rows = rows;
    }

    /// <summary>Gün başlığı.</summary>
    public string Header { get; }

    /// <summary>
    /// Rows are kept as given; their order here is the display order under the header.
    /// </summary>
    public IReadOnlyList<ChangeRowViewModel> Rows { get; }
}
