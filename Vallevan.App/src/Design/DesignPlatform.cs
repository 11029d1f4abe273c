/*
 * Supplies a preview platform whose services, modules and system data are local sample objects, so
 * the app can open without inspecting the real machine. The constructor builds a single
 * PlatformServices bag and a module list. The settings provider and one trends object are shared
 * between those services and the modules that use them. The static CreateSeededHistory and
 * CreateSeededJournal methods rebuild a care history and a change journal under TempDir on each
 * call, dating every entry relative to the current time. The internal classes at the end implement
 * the trash, snapshot and privileged-command contracts by returning fixed successful results.
 */
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.App.Design;

/// <summary>
/// Every property is assigned once in the constructor and only read afterward.
/// </summary>
public sealed class DesignPlatform : IPlatform
{
    // Örnek veri için yazılabilir geçici dizin.
    public static string TempDir => Path.Combine(Path.GetTempPath(), "vallevan-sahte");

    public DesignPlatform(ISettingsProvider settings)
    {
        Scheduler = new NullScheduler();
        // Kullanıcının ev dizini; bulunamazsa örnek bir yol kullanılır.
        string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The same trends instance goes into Services.Trends and into the health module, so both
        // work from one object.
        var trends = DesignHealth.CreateTrends();
        // Trash wraps the design trash service in RecordingTrashService. Settings is the same
        // provider later handed to the DNS and phone modules.
        Services = new PlatformServices
        {
            Paths = new AppPaths(
                string.IsNullOrEmpty(user) ? "/home/ornek" : user,
                TempDir),
            Settings = settings,
            Commands = new CommandRunner(),
            Trash = new RecordingTrashService(new DesignTrashService()),
            Privileged = new DesignPrivilegedRunner(),
            Snapshots = new DesignSnapshotService(),
            Trends = trends,
        };

        // Sahte Linux modülleri ve örnek ek modüller.
        Modules = [.. DesignCatalog.CreateModules(), DesignHealth.CreateModule(trends), DesignDns.CreateModule(settings), DesignHardware.CreateModule(), DesignMigration.CreateModule(), DesignCrashHistory.CreateModule(),
            DesignPhones.CreateModule(settings), DesignShredder.CreateModule()];
        // This runs after the module list is built and receives TempDir, the same directory the
        // seeded history and journal files use.
        DesignCrashHistory.SeedStartupWatch(TempDir);

        // Sahte Linux tarama verisi.
        SystemInfo = new DesignSystemInfoProvider();
        Performance = new DesignPerformanceSampler();
    }

    /// <summary>
    /// The name goes through L.T, so it follows the active localization.
    /// </summary>
    public string Name => L.T("Linux · örnek veri");

    public IReadOnlyList<ICareModule> Modules { get; }

    public ISystemInfoProvider SystemInfo { get; }

    public IPerformanceSampler Performance { get; }

    public IMaintenanceScheduler Scheduler { get; }

    public PlatformServices Services { get; }

    // ---------------------------------------------------------------
    // DESIGN-ONLY: Sahte geçmiş/günlük

    /// <summary>
    /// Önizleme için örnek bakım geçmişi: dosya TempDir altına yazılır
    /// ve her açılışta yeniden oluşturulur.
    /// </summary>
    public static CareHistoryStore CreateSeededHistory()
    {
        string path = Path.Combine(TempDir, "gecmis.json");
        // Her açılışta taze örnek veri; dizin yazılamazsa da önizleme açılır.
        try
        {
            // The directory is created first so the store can write there. Deleting the existing
            // file keeps entries from an earlier launch from mixing with the new ones.
            Directory.CreateDirectory(TempDir);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
        // The store is constructed even when the try block above failed.
        var store = new CareHistoryStore(path);
        // Local time is used here, while the journal below dates its entries from UtcNow.
        var now = DateTimeOffset.Now;
        // Entries are appended oldest first as Scan/Fix pairs. Each Fix shares its Scan's
        // timestamp: one pair is nine days ago, the other two days and three hours ago.
        store.Append(new CareHistoryEntry(now.AddDays(-9), CareHistoryKind.Scan,
            ["junk", "privacy", "startup"], 31, 6_400_000_000));
        store.Append(new CareHistoryEntry(now.AddDays(-9), CareHistoryKind.Fix,
            ["junk", "privacy"], 27, 3_150_000_000));
        store.Append(new CareHistoryEntry(now.AddDays(-2).AddHours(-3), CareHistoryKind.Scan,
            ["junk", "privacy", "startup", "services", "security"], 38, 5_900_000_000));
        store.Append(new CareHistoryEntry(now.AddDays(-2).AddHours(-3), CareHistoryKind.Fix,
            ["junk", "privacy", "startup"], 33, 1_920_000_000));
        return store;
    }

    public static ChangeJournal CreateSeededJournal()
    {
        string path = Path.Combine(TempDir, "degisiklikler.jsonl");
        // Her açılışta taze örnek veri; dizin yazılamazsa da önizleme açılır.
        try
        {
            Directory.CreateDirectory(TempDir);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
        var journal = new ChangeJournal(path);
        // now is captured once and DesignEntry closes over it, so every entry's At is an exact
        // offset from the same instant.
        var now = DateTimeOffset.UtcNow;
        // This one localized string fills both Message and Snapshot on the Timeshift entry, and
        // Snapshot on the other batch entries.
        string snapshotMessage = L.T("Timeshift anlık görüntüsü oluşturuldu (\"Vallevan öncesi\").");
        // This entry is built before the array so its Id is available to MarkUndone. Being
        // reversible with a finding, it gets a DesignUndo payload and is dated 30 hours ago.
        var apportEntry = DesignEntry(30, "antitracking", L.T("İzleme Karşıtı"), L.T("Çökme raporlayıcısı (apport) kapatıldı"),
            ChangeKind.Setting, true, true,
            L.T("Vallevan'tan önceki hâli geri getirilir."), false, "tracking:apport", null, 0);
        // Entries run oldest to newest by hoursAgo, from 218 down to 0.2. The four at 51 hours and
        // the one at 50.9 share BatchId "ornekbatch01" and SnapshotStatus.Created. The failed
        // firewall entry is not reversible, so its Undo stays null.
        var entries = new JournalEntry[]
        {
            DesignEntry(218, "startup", L.T("Başlangıç Yöneticisi"), L.T("Discord açılışta başlamayacak"),
                ChangeKind.Startup, true, true, null, false, "autostart:discord.desktop", "disable"),
            DesignEntry(217, "junk", L.T("Gereksiz Dosyalar"), L.T("Küçük resim önbelleği — temizlendi · 412 MB"),
                ChangeKind.Files, true, false,
                L.T("Silinen önbellek ve iz dosyaları geri getirilemez (uygulamalar gerekirse yeniden oluşturur)."), false, null, null, 412_000_000),
            DesignEntry(51, "snapshot", "Timeshift", L.T("Geri yükleme noktası oluşturuldu (\"Vallevan öncesi\")"),
                ChangeKind.Other, true, false,
                L.T("Bu noktaya dönmek ya da onu silmek için Timeshift kullanılır."), false, null, null, 0,
                snapshotMessage, "ornekbatch01", SnapshotStatus.Created, snapshotMessage),
            DesignEntry(51, "security", L.T("Güvenlik Denetimi"), L.T("Otomatik güvenlik güncellemeleri açıldı"),
                ChangeKind.Setting, true, true,
                L.T("Otomatik güvenlik güncellemeleri önceki ayarına döner; paket kurulu kalır."), true, "unattended", null, 0, null, "ornekbatch01", SnapshotStatus.Created, snapshotMessage),
            DesignEntry(51, "security", L.T("Güvenlik Denetimi"), L.T("Güvenlik duvarı kapalı — onarılamadı"),
                ChangeKind.Setting, false, false, null, false, "firewall", null, 0,
                L.T("ufw bulunamadı (paket kurulu değil); 'sudo apt install ufw' ile kurun."), "ornekbatch01", SnapshotStatus.Created, snapshotMessage),
            DesignEntry(50.9, "duplicates", L.T("Çift Dosyalar"), L.T("3 öğe çöp kutusuna taşındı · 1,4 GB"),
                ChangeKind.Files, true, false,
                L.T("Çöp kutusundan geri yükleyin."), false, null, null, 1_400_000_000, null, "ornekbatch01", SnapshotStatus.Created, snapshotMessage),
            apportEntry,
            DesignEntry(3, "services", L.T("Servisler"), L.T("cups-browsed servisi durduruldu"),
                ChangeKind.Service, true, true, null, false, "cups-browsed", "stop"),
            DesignEntry(0.4, "security", L.T("Güvenlik Denetimi"), L.T("Bilerek bırakıldı: Güvenli Önyükleme kapalı"),
                ChangeKind.Setting, true, false,
                L.T("Sorun yeniden puana girer."), false, "secureboot", null, 0,
                L.T("Sağlık puanına girmez; sorun kendiliğinden değişirse yeniden sorulur.")) with
            {
                // Bilerek bırakılan sorun geri alınabilir.
                Reversible = true, UndoHandler = "acknowledgement",
                Undo = JournalJson.ToElement(new CareEngine.AcknowledgementUndo("security:secureboot:Low")),
            },
            DesignEntry(0.2, "startup", L.T("Başlangıç Yöneticisi"), L.T("Slack açılışta başlamayacak"),
                ChangeKind.Startup, true, true, null, false, "autostart:slack.desktop", "disable"),
        };
        journal.AppendRange(entries);
        // This call comes after AppendRange so the apport entry is already in the journal. It
        // marks the entry undone 20 hours ago, ten hours after its 30-hours-ago change.
        journal.MarkUndone(apportEntry.Id, now.AddHours(-20));
        return journal;

        // At is now minus hoursAgo hours. For example, 50.9 places the duplicates entry six
        // minutes after the 51-hour batch entries. Undo is filled only when reversible is true and
        // finding is non-null. The secureboot entry passes reversible false, so its Undo comes
        // only from the with expression that follows.
        JournalEntry DesignEntry(double hoursAgo, string module, string moduleName, string title,
            ChangeKind kind, bool success = true, bool reversible = false,
            string? note = null, bool lowers = false, string? finding = null, string? action = null, long bytes = 0,
            string? message = null, string? batch = null, SnapshotStatus? snapshot = null, string? snapshotText = null)
        {
            // Id comes from ChangeJournal.NewId on each call, not from any argument.
            var entry = new JournalEntry
            {
                Id = ChangeJournal.NewId(),
                At = now.AddHours(-hoursAgo),
                ModuleId = module,
                ModuleName = moduleName,
                FindingId = finding,
                ActionId = action,
                Title = title,
                Kind = kind,
                Success = success,
                Message = message,
                Bytes = bytes,
                Reversible = reversible,
                UndoNote = note,
                UndoLowersProtection = lowers,
                Undo = reversible && finding is not null
                    ? JournalJson.ToElement(new DesignModule.DesignUndo(finding))
                    : null,
                BatchId = batch,
                SnapshotStatus = snapshot,
                Snapshot = snapshotText,
            };
            return entry;
        }
    }
}

// ===================================================================
// SAHTE PLATFORM HİZMETLERİ — yalnızca önizleme ekranı içindir.
// ===================================================================

internal sealed class DesignTrashService : ITrashService
{
    public bool IsAvailable => true;

    /// <summary>
    /// Returns true for any path without touching the file system; the cancellation token is not
    /// consulted.
    /// </summary>
    public Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct)
        => Task.FromResult(true);
}

internal sealed class DesignSnapshotService : ISnapshotService
{
    public string Name => "Timeshift";

    public bool OnlyForElevatedChanges => true;

    public Task<bool> IsAvailableAsync(CancellationToken ct) => Task.FromResult(true);

    /// <summary>
    /// Task.Delay receives ct, so cancelling during the 400 ms wait ends the call with a
    /// cancellation exception instead of a result. ConfigureAwait(false) lets the continuation
    /// resume off the caller's context.
    /// </summary>
    public async Task<SnapshotResult> CreateAsync(CancellationToken ct)
    {
        // Sahte işlem: kısa bir bekleme.
        await Task.Delay(400, ct).ConfigureAwait(false);
        // L.F inserts the fixed snapshot name into the {0} slot of the localized message.
        return SnapshotResult.Created(
            L.F("Timeshift anlık görüntüsü oluşturuldu (\"{0}\"; örnek veri).", "Vallevan öncesi"));
    }
}

internal sealed class DesignPrivilegedRunner : IPrivilegedRunner
{
    public bool IsAvailable => true;

    /// <summary>
    /// Together with IsAvailable true, this presents a runner that can elevate but is not elevated
    /// yet.
    /// </summary>
    public bool IsAlreadyElevated => false;

    /// <summary>
    /// file, args, ct and timeout are all ignored, and the same result is returned every time.
    /// </summary>
    public Task<CommandResult> RunAsync(string file, IReadOnlyList<string> args, CancellationToken ct,
        TimeSpan? timeout = default)
        // Sahte işlem: her komut başarılı ve çıktısız döner.
        => Task.FromResult(new CommandResult(0, "", ""));
}
