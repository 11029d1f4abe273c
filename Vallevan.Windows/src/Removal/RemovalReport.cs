/*
 * Builds the report-page summary sentence and the change-journal entries for one finished removal,
 * working only from the RemovalOutcome passed in. Count and GroupName give localized labels for
 * each item kind. Summary combines the non-zero counts, the uninstaller's status and a tail of
 * notes into one string. JournalEntries sorts the succeeded items by kind and writes one entry per
 * non-empty group, plus entries for the uninstaller and for failures. Every entry from one call
 * shares the caller's batch id, timestamp and snapshot data.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Linq;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Turns a RemovalOutcome into the honest sentences the report page speaks and
/// the auditable journal lines rollback later reads back.
/// </summary>
public static class RemovalReport
{
    /// <summary>
    /// Stamped on every journal entry as ModuleId, and passed to ChangeCatalog to get the
    /// uninstaller's irreversible reason.
    /// </summary>
    public const string ModuleId = "uninstall";

    /// <summary>
    /// Both registry kinds share one label, so Summary and JournalEntries pass RegistryKey for a
    /// combined total. Any kind not listed, Process included, falls to the discard arm and gets the
    /// process wording. For example, Count(Folder, 3) localizes "3 klasör".
    /// </summary>
    public static string Count(RemovalItemKind kind, int n) => kind switch
    {
        RemovalItemKind.Folder        => L.T($"{n} klasör"),
        RemovalItemKind.Shortcut      => L.T($"{n} kısayol"),
        RemovalItemKind.File          => L.T($"{n} dosya"),
        RemovalItemKind.RegistryKey or RemovalItemKind.RegistryValue =>
                                         L.T($"{n} kayıt defteri girdisi"),
        RemovalItemKind.Service       => L.T($"{n} servis"),
        RemovalItemKind.ScheduledTask => L.T($"{n} zamanlanmış görev"),
        RemovalItemKind.FirewallRule  => L.T($"{n} güvenlik duvarı kuralı"),
        _                             => L.T($"{n} süreç"),
    };

    /// <summary>Plain-Turkish name for a kind of leftover (report headings).</summary>
    public static string GroupName(RemovalItemKind kind) => L.T(kind switch
    {
        RemovalItemKind.Folder        => "Klasörler",
        RemovalItemKind.Shortcut      => "Kısayollar",
        RemovalItemKind.File          => "Dosyalar",
        RemovalItemKind.RegistryKey   => "Kayıt defteri anahtarları",
        RemovalItemKind.RegistryValue => "Kayıt defteri değerleri",
        RemovalItemKind.Service       => "Servisler",
        RemovalItemKind.ScheduledTask => "Zamanlanmış görevler",
        RemovalItemKind.FirewallRule  => "Güvenlik duvarı kuralları",
        _                             => "Çalışan süreçler",
    });

    /// <summary>
    /// Builds the head sentence from the non-zero counts in a fixed order and picks one of three
    /// verbs from the uninstaller status and target kind, then appends the notes.
    /// </summary>
    public static string Summary(RemovalOutcome o)
    {
        var name = o.Target.DisplayName;
        var parts = new List<string>();
        // Skips zero counts so the list names only kinds that had something. For example, 2
        // folders, 0 registry entries and 1 shortcut join as "2 klasör, 1 kısayol".
        void Part(int n, RemovalItemKind kind) { if (n > 0) parts.Add(Count(kind, n)); }

        Part(o.Count(RemovalItemKind.Folder), RemovalItemKind.Folder);
        // Keys and values are summed into one part and worded with RegistryKey's label.
        Part(o.Count(RemovalItemKind.RegistryKey, RemovalItemKind.RegistryValue), RemovalItemKind.RegistryKey);
        Part(o.Count(RemovalItemKind.Shortcut), RemovalItemKind.Shortcut);
        Part(o.Count(RemovalItemKind.File), RemovalItemKind.File);
        Part(o.Count(RemovalItemKind.Service), RemovalItemKind.Service);
        Part(o.Count(RemovalItemKind.ScheduledTask), RemovalItemKind.ScheduledTask);
        Part(o.Count(RemovalItemKind.FirewallRule), RemovalItemKind.FirewallRule);
        Part(o.Count(RemovalItemKind.Process), RemovalItemKind.Process);
        // Pruned empty parent folders are listed separately from Folder items and always come
        // last.
        if (o.PrunedFolders.Count > 0)
            parts.Add(L.T($"{o.PrunedFolders.Count} boş üst klasör"));

        // Only Completed counts as the uninstaller succeeding, and a null Uninstall does not. The
        // forced case is null, Failed, Cancelled or TimedOut, so Unknown and Skipped are neither
        // ok nor forced and get the leftovers wording below.
        var ownUninstallerOk = o.Uninstall?.Status == UninstallStatus.Completed;
        var forced = o.Uninstall?.Status is null
            or UninstallStatus.Failed or UninstallStatus.Cancelled or UninstallStatus.TimedOut;

        string head;
        // With no parts, the sentence depends only on whether the uninstaller completed.
        if (parts.Count == 0)
        {
            head = !ownUninstallerOk
                ? L.T($"{name} için silinen bir şey olmadı.")
                : L.T($"Vallevan, {name} programını kaldırdı; geride kalıntı bulunmadı.");
        }
        else
        {
            var list = string.Join(", ", parts);
            // The freed size is appended only when BytesFreed is positive; otherwise the list ends
            // directly before the full stop.
            var freed = o.BytesFreed > 0 ? $" · {SizeFormatter.Format(o.BytesFreed)}" : "";
            // A StoreApp target always gets the full-removal wording, whatever the uninstaller
            // status. Trace: a non-Store target with Uninstall null and 2 folders gives ok false
            // and forced true, so the forced sentence is used.
            head = !ownUninstallerOk && o.Target.Kind != RemovalTargetKind.StoreApp
                ? forced
                    ? L.T($"Vallevan, {name} programını zorla kaldırdı: {list}{freed}.")
                    : L.T($"Vallevan, {name} programının kalıntılarını sildi: {list}{freed}.")
                : L.T($"Vallevan, {name} programını A'dan Z'ye kaldırdı: {list}{freed}.");
        }

        // The honest tail — what was refused or required attention.
        var notes = new List<string>();
        // Each note is a whole sentence, joined to the head with single spaces in this order.
        if (o.Failed.Count > 0)
            notes.Add(L.T($"{o.Failed.Count} öğe silinemedi (ayrıntılar listede)."));
        if (o.Skipped.Count > 0)
            notes.Add(L.T($"{o.Skipped.Count} yere güvenlik için dokunulmadı."));
        if (o.Uninstall?.RebootRequired == true)
            notes.Add(L.T("Kaldırıcı bilgisayarın yeniden başlatılmasını istiyor."));
        // The Recycle Bin note is added as soon as any succeeded item is a folder, shortcut or
        // file.
        if (o.Succeeded.Any(r => r.Item.Kind is RemovalItemKind.Folder or RemovalItemKind.Shortcut or RemovalItemKind.File))
            notes.Add(L.T("Klasörler ve kısayollar Geri Dönüşüm Kutusu'nda; kayıt defteri girdileri silinmeden önce yedeklendi."));

        // With no notes, the head is returned without a trailing space.
        return notes.Count == 0 ? head : head + " " + string.Join(" ", notes);
    }

    /// <summary>
    /// Maps an outcome to auditable journal lines. Every destructive step gets
    /// one honest line, and — where rollback can really undo it — the batch's
    /// Undo data.
    /// </summary>
    public static IReadOnlyList<JournalEntry> JournalEntries(
        RemovalOutcome o, string moduleName, string batchId, DateTimeOffset now,
        SnapshotResult? snapshot, string? backupDirectory)
    {
        // The target's display name is read once and put into every entry title below.
        var name = o.Target.DisplayName;
        var entries = new List<JournalEntry>();

        // Each entry gets a fresh id, while at, batchId, module names, action id and snapshot
        // status and message are the same for the whole call. FindingId comes from the target's
        // Link. Undo data is converted to a JSON element only when a value is given.
        JournalEntry Entry(string title, ChangeKind kind, bool success, bool reversible,
                           string? note, object? undo = null, long bytes = 0, string? message = null)
            => new()
            {
                Id = ChangeJournal.NewId(),
                At = now,
                ModuleId = ModuleId,
                ModuleName = moduleName,
                FindingId = o.Target.Link,
                ActionId = "vallevan-ile-kaldir",
                Title = title,
                Kind = kind,
                Success = success,
                Message = message,
                Bytes = bytes,
                Reversible = reversible,
                UndoNote = note,
                Undo = undo is null ? null : JournalJson.ToElement(undo),
                BatchId = batchId,
                SnapshotStatus = snapshot?.Status,
                Snapshot = snapshot?.Message,
            };

        // 1. The app's own uninstaller.
        if (o.Uninstall is { Status: not UninstallStatus.Skipped } u)
        {
            // A null or Skipped uninstall writes no entry. Only Completed is a success. Unknown
            // means the uninstaller finished but the program's registration was still there, which
            // counts as a failure. Failed and TimedOut fall into the discard arm.
            var (title, ok) = u.Status switch
            {
                UninstallStatus.Completed => (L.T($"{name} kendi kaldırıcısıyla kaldırıldı"), true),
                UninstallStatus.Cancelled => (L.T($"{name}: kaldırıcı iptal edildi"), false),
                UninstallStatus.Unknown   => (L.T($"{name}: kaldırıcı bitti ama program kaydı duruyordu"), false),
                _                         => (L.T($"{name}: kaldırıcı başarısız"), false),
            };
            // The uninstaller entry is never reversible. The catalog's irreversible reason is
            // attached only on success, and the uninstaller's own message is always kept.
            entries.Add(Entry(title, ChangeKind.Package, ok, reversible: false,
                ok ? ChangeCatalog.DefaultIrreversibleReason(ModuleId, ChangeKind.Package) : null,
                message: u.Message));
        }

        // 2. Registry keys — restorable by importing the .reg backup.
        var regKeys = o.Succeeded.Where(r => r.Item.Kind is RemovalItemKind.RegistryKey
                                                          or RemovalItemKind.RegistryValue).ToList();
        // The group is reversible only when every succeeded registry item has a backup file.
        // Otherwise there is no undo data and the note points to backupDirectory. For example, 3
        // keys with 2 backups gives reversible false. Root and Key are dereferenced with the
        // null-forgiving operator, and ValueName is kept only for RegistryValue items.
        if (regKeys.Count > 0)
        {
            var backed = regKeys.Where(r => r.BackupFile is not null).ToList();
            var allBacked = backed.Count == regKeys.Count;
            entries.Add(Entry(L.T($"{name}: {Count(RemovalItemKind.RegistryKey, regKeys.Count)} silindi"),
                ChangeKind.Registry, success: true, reversible: allBacked,
                note: allBacked ? L.T("Silmeden önce alınan .reg yedekleri içe aktarılır.")
                                : L.T($"Yedek dosyaları: {backupDirectory}"),
                undo: allBacked
                    ? new RemovalUndo(backed.Select(r => new RegistryBackupRef(
                            r.BackupFile!, r.Item.Root!.Value, r.Item.Key!,
                            r.Item.Kind == RemovalItemKind.RegistryValue ? r.Item.ValueName : null)).ToList(),
                        new List<TaskBackupRef>())
                    : null));
        }

        // 3. Scheduled tasks — restorable from the XML backup.
        var tasks = o.Succeeded.Where(r => r.Item.Kind == RemovalItemKind.ScheduledTask).ToList();
        // Same all-or-nothing rule as the registry group. The undo holds an empty registry list,
        // so the two backup kinds stay in separate entries.
        if (tasks.Count > 0)
        {
            var backed = tasks.Where(r => r.BackupFile is not null).ToList();
            var allBacked = backed.Count == tasks.Count;
            entries.Add(Entry(L.T($"{name}: {Count(RemovalItemKind.ScheduledTask, tasks.Count)} silindi"),
                ChangeKind.Startup, success: true, reversible: allBacked,
                note: allBacked ? L.T("Görevler silinmeden önce alınan .xml yedeklerinden yeniden oluşturulur.")
                                : L.T($"Yedek dosyaları: {backupDirectory}"),
                undo: allBacked
                    ? new RemovalUndo(new List<RegistryBackupRef>(),
                        backed.Select(r => new TaskBackupRef(r.BackupFile!, r.Item.Name)).ToList())
                    : null));
        }

        // 4. Files and folders — recoverable from the Recycle Bin.
        var files = o.Succeeded.Where(r => r.Item.Kind is RemovalItemKind.Folder
                                                        or RemovalItemKind.Shortcut or RemovalItemKind.File).ToList();
        // Folders, shortcuts and files share one entry that is marked not reversible, because
        // recovery from the Recycle Bin is left to the user.
        if (files.Count > 0)
        {
            // Bytes is the sum of the items' SizeBytes and becomes the entry's Bytes. The size
            // suffix appears only when it is positive.
            var bytes = files.Sum(r => r.Item.SizeBytes);
            var size = bytes > 0 ? $" · {SizeFormatter.Format(bytes)}" : "";
            // The title mentions files only if at least one plain File item is present. The count
            // still covers the whole group.
            var title = files.Any(r => r.Item.Kind == RemovalItemKind.File)
                ? L.T($"{name}: {files.Count} dosya, klasör ve kısayol Geri Dönüşüm Kutusu'na taşındı{size}")
                : L.T($"{name}: {files.Count} klasör ve kısayol Geri Dönüşüm Kutusu'na taşındı{size}");
            // The message holds each moved item's location on its own line.
            entries.Add(Entry(title, ChangeKind.Files, success: true,
                reversible: false, note: L.T("Geri Dönüşüm Kutusu'ndan geri yükleyin."),
                bytes: bytes, message: string.Join(Environment.NewLine, files.Select(r => r.Item.Location))));
        }

        // 5. Services.
        var services = o.Succeeded.Where(r => r.Item.Kind == RemovalItemKind.Service).ToList();
        // Services are journaled as not reversible. The note names backupDirectory and tells the
        // user to import the .reg file and restart, and the message lists the service names.
        if (services.Count > 0)
            entries.Add(Entry(L.T($"{name}: {Count(RemovalItemKind.Service, services.Count)} silindi"),
                ChangeKind.Service, success: true, reversible: false,
                note: L.T($"Servis kayıtları silinmeden önce yedeklendi ({backupDirectory}); geri yüklemek için .reg dosyasını içe aktarıp bilgisayarı yeniden başlatın."),
                message: string.Join(", ", services.Select(r => r.Item.Name))));

        // 6. Firewall rules — nothing to restore; the program recreates its own.
        var fw = o.Succeeded.Where(r => r.Item.Kind == RemovalItemKind.FirewallRule).ToList();
        // Firewall rules are listed by location and have no undo path.
        if (fw.Count > 0)
            entries.Add(Entry(L.T($"{name}: {Count(RemovalItemKind.FirewallRule, fw.Count)} silindi"),
                ChangeKind.Network, success: true, reversible: false,
                note: L.T("Program yeniden kurulursa güvenlik duvarı kurallarını yeniden oluşturur."),
                message: string.Join(", ", fw.Select(r => r.Item.Location))));

        // 7. Processes stopped.
        var procs = o.Succeeded.Where(r => r.Item.Kind == RemovalItemKind.Process).ToList();
        // Stopped processes get ChangeKind.Other and their locations as the message.
        if (procs.Count > 0)
            entries.Add(Entry(L.T($"{name}: {Count(RemovalItemKind.Process, procs.Count)} kapatıldı"),
                ChangeKind.Other, success: true, reversible: false,
                note: L.T("Kapatılan süreç geri getirilemez."),
                message: string.Join(", ", procs.Select(r => r.Item.Location))));

        // 8. Failures — the honest, unresolved half.
        if (o.Failed.Count > 0)
            entries.Add(Entry(L.T($"{name}: {o.Failed.Count} öğe silinemedi"), ChangeKind.Other,
                success: false, reversible: false, note: null,
                message: string.Join(Environment.NewLine, o.Failed.Take(10).Select(r => $"{r.Item.Location}: {r.Error}"))));

        // Entries follow the fixed order uninstaller, registry, tasks, files, services, firewall,
        // processes, failures. The failure entry's message lists at most the first 10 failed
        // items, each as "location: error".
        return entries;
    }
}
