/*
 * Describes a fixed catalog of registry switches that turn off ads, suggestions, telemetry and AI
 * features, and works out each switch's state from live readings. Evaluate filters the catalog by
 * the environment, reads every value through the caller's delegate, combines that with the
 * switch's restore record from the store, and sorts the results by state. OffAssignments gives the
 * DWORD writes that turn a switch off. CaptureRestore must run before those writes, because a
 * capture taken afterwards would record the switch's own values as the machine's.
 * RestoreOperations turns that capture back into assignments and deletions, and the remaining
 * helpers convert registry values to text and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>Anti-tracking everything that is not "the app removes it"</summary>
public static class AntiTrackingRules
{
    /// <summary>
    /// Key paths here are relative to a hive; the hive travels separately in each TrackingValue.
    /// Most catalog entries spell their paths out literally rather than using these constants, so
    /// editing a constant changes only the entries that reference it, such as the one built on
    /// EdgePolicy.
    /// </summary>
    public const string ContentDeliveryManager =
        @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

    public const string AdvertisingInfo =
        @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";

    public const string PrivacyKey = @"Software\Microsoft\Windows\CurrentVersion\Privacy";

    public const string ExplorerPolicy = @"Software\Policies\Microsoft\Windows\Explorer";

    public const string SystemPolicy = @"SOFTWARE\Policies\Microsoft\Windows\System";

    public const string DataCollectionPolicy = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";

    /// <summary>The other place the telemetry level is set; read only when the policy value is missing</summary>
    public const string DataCollectionSettings =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection";

    public const string CopilotPolicy = @"Software\Policies\Microsoft\Windows\WindowsCopilot";

    public const string WindowsAiPolicy = @"Software\Policies\Microsoft\Windows\WindowsAI";

    public const string ExplorerAdvanced =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    public const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge";

    /// <summary>
    /// Used by the start-suggestions entry, which applies when the build is unknown or below this
    /// number.
    /// </summary>
    public const int Windows11MinBuild = 22000;

    /// <summary>
    /// The start-recommendations entry tests it with a pattern, so a null build excludes that
    /// switch.
    /// </summary>
    public const int Windows11_22H2Build = 22621;

    /// <summary>
    /// Lifted comparisons against a null build are false, so the switches gated on this number are
    /// hidden when the build is unknown.
    /// </summary>
    public const int Windows11_24H2Build = 26100;

    const RegistryRoot Cu = RegistryRoot.CurrentUser;
    const RegistryRoot Lm = RegistryRoot.LocalMachine;

    /// <summary>The note an enforced policy switch leaves in Settings until it is removed</summary>
    public static string PolicyNoteText => L.T(
        "İlke olduğu için Ayarlar'da \"Bazı ayarlar kuruluşunuz tarafından yönetiliyor\" notu görünebilir; Geri al ilkeyi kaldırır.");

    /// <summary>Every switch with its state here; <paramref name="read"/> returns
    /// the current value of that exact value, null when missing.</summary>
    public static IReadOnlyList<TrackingCheck> Evaluate(TrackingEnvironment env,
        Func<RegistryValueRef, object?> read, TrackingRestoreStore store)
        => Evaluate(Catalog, env, read, store);

    /// <summary>
    /// Taking the catalog as a parameter lets a caller evaluate any list of settings; the overload
    /// above simply passes Catalog.
    /// </summary>
    public static IReadOnlyList<TrackingCheck> Evaluate(IReadOnlyList<TrackingSetting> catalog,
        TrackingEnvironment env, Func<RegistryValueRef, object?> read, TrackingRestoreStore store)
    {
        var checks = new List<TrackingCheck>();
        // Settings whose AppliesTo rejects the environment produce no check at all, so they are
        // missing from the result rather than reported in some state.
        foreach (TrackingSetting setting in catalog.Where(s => s.AppliesTo(env)))
        {
            // The delegate is called exactly once per value, in Values order, and each reading
            // keeps its definition next to the raw value so callers can show both.
            var readings = setting.Values.Select(v => new TrackingReading(v, read(v.Ref))).ToList();
            // All over an empty sequence is true, so a setting with no values would always count
            // as off.
            bool allOff = readings.All(r => r.Value.IsOff(r.Current));
            // the legacy reading applies only when all of the switch's own values are missing
            bool off = allOff || (setting.AlsoOffWhen.Count > 0
                && readings.All(r => r.Current == null)
                && setting.AlsoOffWhen.All(a => a.IsOff(read(a.Ref))));
            // The restore record is looked up by the setting's Id alone. It only tells whether a
            // capture exists; it plays no part in deciding off.
            TrackingRestoreEntry? entry = store.Get(setting.Id);
            // The four outcomes: off with a record is OffByVallevan, off without one is Off, on
            // with a record is Reverted, and on without one is On.
            TrackingState state = off ? entry != null ? TrackingState.OffByVallevan : TrackingState.Off
                : entry != null ? TrackingState.Reverted : TrackingState.On;
            // The entry is attached only for OffByVallevan and OnAgain, the two states where a
            // restore record was found.
            checks.Add(new TrackingCheck(setting, state, readings,
                state is TrackingState.Reverted or TrackingState.OffByVallevan ? entry : null));
        }
        // OrderBy is a stable sort, so checks with the same state keep their catalog order. Which
        // state comes first depends on the order of the TrackingState members.
        return checks.OrderBy(c => c.State).ToList();
    }

    /// <summary>The values a switch writes when the user selects it</summary>
    public static IReadOnlyList<RegistryAssignment> OffAssignments(TrackingSetting setting)
        => setting.Values.Select(v => new RegistryAssignment(v.Root, v.Key, v.Name, v.Off, RegistryValueType.DWord)).ToList();

    /// <summary>The state as it stands for reverting <paramref name="setting"/>; a value already captured in
    /// <paramref name="existing"/> keeps its original state, so re-capturing does not record the switch's own
    /// value as the machine's value (each value captures on its own)</summary>
    public static TrackingRestoreEntry CaptureRestore(TrackingSetting setting, Func<RegistryValueRef, object?> read,
        DateTimeOffset now, TrackingRestoreEntry? existing = null)
    {
        // Snapshots are built in Values order. Any value in the existing entry that the setting no
        // longer lists is dropped.
        var values = new List<RegistrySnapshot>();
        foreach (TrackingValue v in setting.Values)
        {
            // A match needs the same root and case-insensitive equal key and name. Registry names
            // are case-insensitive, so "enabled" and "Enabled" count as the same value.
            RegistrySnapshot? kept = existing?.Values.FirstOrDefault(s => s.Root == v.Root
                && s.Key.Equals(v.Key, StringComparison.OrdinalIgnoreCase)
                && s.Name.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
            // The delegate is read only for values not already captured. Example: the first
            // capture stores Enabled = 1, the switch then writes 0, and a second capture keeps 1
            // rather than storing 0.
            values.Add(kept ?? Snapshot(v.Root, v.Key, v.Name, read(v.Ref)));
        }
        // The timestamp is always the new one, even when every snapshot came from the existing
        // entry.
        return new TrackingRestoreEntry(setting.Id, now, values);
    }

    /// <summary>
    /// Pattern order matters because the last arm catches everything else. A missing value becomes
    /// Existed = false with no data. Integers are stored in invariant decimal, byte arrays as hex,
    /// and string arrays joined by '\n'. Example: a long 5 becomes QWord "5", and bytes {0x0A,
    /// 0xFF} become Binary "0AFF".
    /// </summary>
    public static RegistrySnapshot Snapshot(RegistryRoot root, string key, string name, object? value) => value switch
    {
        null => new RegistrySnapshot(root, key, name, false, RegistryValueType.DWord, null),
        int i => new RegistrySnapshot(root, key, name, true, RegistryValueType.DWord,
            i.ToString(CultureInfo.InvariantCulture)),
        long q => new RegistrySnapshot(root, key, name, true, RegistryValueType.QWord,
            q.ToString(CultureInfo.InvariantCulture)),
        byte[] bytes => new RegistrySnapshot(root, key, name, true, RegistryValueType.Binary,
            Convert.ToHexString(bytes)),
        string[] lines => new RegistrySnapshot(root, key, name, true, RegistryValueType.MultiString,
            string.Join('\n', lines)),
        _ => new RegistrySnapshot(root, key, name, true, RegistryValueType.String,
            Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
    };

    /// <summary>The work that puts a switch back as it stood: re-assignments for the values that existed, exact
    /// deletions for the ones that did not</summary>
    public static (IReadOnlyList<RegistryAssignment> Assignments, IReadOnlyList<RegistryDeletion> Deletions)
        RestoreOperations(TrackingRestoreEntry entry)
    {
        // Both lists keep the order of entry.Values, and each snapshot lands in exactly one of
        // them.
        var assignments = new List<RegistryAssignment>();
        var deletions = new List<RegistryDeletion>();
        foreach (RegistrySnapshot s in entry.Values)
        {
            // A value that was missing before the switch ran is removed again, so reverting leaves
            // no trace of the write rather than some default value.
            if (!s.Existed)
            {
                deletions.Add(new RegistryDeletion(s.Root, s.Key, s.Name));
                continue;
            }
            // The original kind is written back with the parsed data, so a QWord captured as "5"
            // is restored as a long and not as a DWORD.
            assignments.Add(new RegistryAssignment(s.Root, s.Key, s.Name, ValueOf(s), s.Kind));
        }
        return (assignments, deletions);
    }

    /// <summary>
    /// The reverse of Snapshot. Unparseable DWORD or QWORD text falls back to 0.
    /// NumberStyles.Integer accepts a leading sign and surrounding spaces, so "-1" round-trips.
    /// Null binary or multi-string data becomes an empty array. Convert.FromHexString throws on
    /// odd-length or non-hex text, and that exception reaches RestoreOperations' caller.
    /// </summary>
    static object ValueOf(RegistrySnapshot s) => s.Kind switch
    {
        RegistryValueType.DWord => int.TryParse(s.Data, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int i) ? i : 0,
        RegistryValueType.QWord => long.TryParse(s.Data, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long q) ? q : 0L,
        RegistryValueType.Binary => Convert.FromHexString(s.Data ?? ""),
        RegistryValueType.MultiString => (s.Data ?? "").Split('\n'),
        _ => s.Data ?? "",
    };

    /// <summary>Whether a "features" or "capabilities" listing (dism /Online) reports the feature present,
    /// read from its last non-empty line: true for Enabled and EnablePending, false for Disabled,
    /// DisabledWithPayloadRemoved, DisablePending, PartiallyInstalled, and Superseded; null for anything
    /// else, so a listing that printed no state is not read as a positive "the feature is there" answer</summary>
    public static bool? ParseOptionalFeatureState(string output)
    {
        // TrimEntries also strips the '\r' left by "\r\n" line endings, and RemoveEmptyEntries
        // discards blank trailing lines, so the last element is the last line with text. A null
        // output is treated as empty.
        string[] lines = (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
        // Only the last line counts, and it must be exactly the state word. Example:
        // "Enabled\r\n\r\n" gives true, but a last line of "State : Enabled" matches nothing and
        // gives null.
        string? state = lines.LastOrDefault();
        if (string.IsNullOrEmpty(state))
            return null;
        // These two comparisons ignore case.
        if (state.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
            || state.Equals("EnablePending", StringComparison.OrdinalIgnoreCase)) return true;
        // This pattern compares with exact case, so "disabled" in lower case falls through to null
        // rather than false.
        if (state is "Disabled" or "DisabledWithPayloadRemoved" or "DisablePending"
            or "PartiallyInstalled" or "Superseded") return false;
        return null;
    }

    /// <summary>
    /// Only whole numbers in int range come back. Example: long 2147483648 gives null, long 7 gives
    /// 7, string " 42 " gives 42 because NumberStyles.Integer allows surrounding whitespace, and a
    /// byte array gives null.
    /// </summary>
    public static int? AsInt(object? value) => value switch
    {
        null => null,
        int i => i,
        long q when q is >= int.MinValue and <= int.MaxValue => (int)q,
        string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) => i,
        _ => null,
    };

    /// <summary>A short description of a captured value for the status list</summary>
    public static string Describe(object? value) => value switch
    {
        null => L.T("ayarlanmamış"),
        int or long => Convert.ToString(value, CultureInfo.InvariantCulture)!,
        string s => $"\"{s}\"",
        _ => L.T("(başka tür)"),
    };

    /// <summary>The switch definitions, in the module's display order (unordered; Evaluate sorts the states)</summary>
    public static IReadOnlyList<TrackingSetting> Catalog { get; } =
    [
        new("adid", L.N("Reklam kimliği"),
            L.N("Açık: uygulamalar bu kimlikle reklamları size göre seçebilir ve sizi uygulamalar arasında tanıyabilir."),
            L.N("Kapat, bu kullanıcı için AdvertisingInfo\\Enabled = 0 yazar (Ayarlar › Gizlilik ve güvenlik › Genel'deki ilk anahtarla aynı). Reklamlar kalkmaz, yalnızca kişiselleştirilmez."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0) },
            SelectedByDefault: true, OpenTarget: "ms-settings:privacy-general"),

        new("start-suggestions",
            L.N("Başlat menüsündeki öneriler"),
            L.N("Açık: Windows 10 Başlat menüsünde ara sıra uygulama önerileri (tanıtımlar) gösterir."),
            L.N("Kapat, ContentDeliveryManager altında SystemPaneSuggestionsEnabled ve SubscribedContent-338388Enabled değerlerini 0 yapar."),
            new[]
            {
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SystemPaneSuggestionsEnabled", 0),
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338388Enabled", 0),
            },
            SelectedByDefault: true, OpenTarget: "ms-settings:personalization-start")
        { AppliesTo = env => env.ContentDeliveryManagerPresent && (env.Build is null || env.Build < Windows11MinBuild) },

        new("start-recommendations",
            L.N("Başlat menüsündeki öneriler (Windows 11)"),
            L.N("Açık: Windows 11 Başlat menüsünün \"Önerilen\" bölümünde ipuçları, kısayollar, yeni uygulamalar ve Microsoft Store tanıtımları gösterilir."),
            L.N("Kapat, bu kullanıcı için Explorer\\Advanced\\Start_IrisRecommendations = 0 yazar (Ayarlar › Kişiselleştirme › Başlat'taki \"İpuçları, kısayollar, yeni uygulamalar ve daha fazlası için öneriler göster\" anahtarıyla aynı). Son açılan dosyalar ve yüklenen uygulamalar listesi etkilenmez."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_IrisRecommendations", 0) },
            SelectedByDefault: true, OpenTarget: "ms-settings:personalization-start")
        { AppliesTo = env => env.Build is >= Windows11_22H2Build },

        new("lockscreen-tips",
            L.N("Kilit ekranındaki ipuçları ve tanıtımlar"),
            L.N("Açık: kilit ekranında resmin üstünde \"eğlenceli bilgiler, ipuçları\" ve zaman zaman tanıtımlar gösterilir."),
            L.N("Kapat, ContentDeliveryManager altında RotatingLockScreenOverlayEnabled ve SubscribedContent-338387Enabled değerlerini 0 yapar; kilit ekranı resmi değişmez."),
            new[]
            {
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "RotatingLockScreenOverlayEnabled", 0),
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338387Enabled", 0),
            },
            SelectedByDefault: true, OpenTarget: "ms-settings:lockscreen")
        { AppliesTo = env => env.ContentDeliveryManagerPresent },

        new("settings-suggestions",
            L.N("Ayarlar uygulamasındaki önerilen içerik"),
            L.N("Açık: Ayarlar uygulaması sayfalarda önerilen içerik ve tanıtımlar gösterir."),
            L.N("Kapat, ContentDeliveryManager altında SubscribedContent-353694Enabled ve SubscribedContent-353696Enabled değerlerini 0 yapar."),
            new[]
            {
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-353694Enabled", 0),
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-353696Enabled", 0),
            },
            SelectedByDefault: true, OpenTarget: "ms-settings:privacy-general")
        { AppliesTo = env => env.ContentDeliveryManagerPresent },

        new("tips", L.N("Windows ipuçları ve önerileri"),
            L.N("Açık: Windows kullanırken ipucu, öneri ve \"Windows'tan en iyi şekilde yararlanın\" bildirimleri gösterir."),
            L.N("Kapat, ContentDeliveryManager altında SubscribedContent-338389Enabled ve SoftLandingEnabled değerlerini 0 yapar."),
            new[]
            {
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SubscribedContent-338389Enabled", 0),
                new TrackingValue(RegistryRoot.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                    "SoftLandingEnabled", 0),
            },
            SelectedByDefault: true, OpenTarget: "ms-settings:notifications")
        { AppliesTo = env => env.ContentDeliveryManagerPresent },

        new("explorer-sync-ads", L.N("Dosya Gezgini'ndeki tanıtım bildirimleri"),
            L.N("Açık: Dosya Gezgini'nin üstünde eşitleme sağlayıcısı bildirimleri olarak OneDrive / Microsoft 365 tanıtımları gösterilebilir."),
            L.N("Kapat, bu kullanıcı için Explorer\\Advanced\\ShowSyncProviderNotifications = 0 yazar (Klasör Seçenekleri › Görünüm'deki \"Eşitleme sağlayıcısı bildirimlerini göster\" kutusuyla aynı). OneDrive eşitlemesi etkilenmez; yeni Gezgin pencerelerinde geçerlidir."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowSyncProviderNotifications", 0) },
            SelectedByDefault: true),

        new("tailored", L.N("Tanılama verisiyle kişiselleştirilmiş deneyimler"),
            L.N("Açık: Microsoft tanılama verinizi size özel ipuçları, öneriler ve reklamlar için kullanabilir."),
            L.N("Kapat, bu kullanıcı için Privacy\\TailoredExperiencesWithDiagnosticDataEnabled = 0 yazar (Ayarlar › Tanılama ve geri bildirim'deki anahtarla aynı)."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Privacy",
                "TailoredExperiencesWithDiagnosticDataEnabled", 0) },
            SelectedByDefault: true, OpenTarget: "ms-settings:privacy-feedback"),

        new("web-search", L.N("Başlat aramasında web (Bing) sonuçları"),
            L.N("Açık: Başlat'ta yazdıklarınız Bing'e de gönderilir ve web sonuçları gösterilir."),
            L.N("Kapat, bu kullanıcı için DisableSearchBoxSuggestions = 1 ilkesini yazar: arama yalnızca bu bilgisayarda yapılır, Gezgin arama kutusu da son aramaları önermez. Oturumu kapatıp açınca etkinleşir."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser, @"Software\Policies\Microsoft\Windows\Explorer",
                "DisableSearchBoxSuggestions", 1) },
            SelectedByDefault: false) { PolicyNote = true },

        new("activity", L.N("Etkinlik geçmişi"),
            L.N("İlke ile kapatılmamış: Windows açtığınız uygulama, belge ve sitelerin geçmişini tutabilir ve hesabınızla eşitleyebilir."),
            L.N("Kapat, makine ilkesi olarak PublishUserActivities = 0 ve UploadUserActivities = 0 yazar: bu bilgisayardaki tüm kullanıcılar için etkinlik geçmişi tutulmaz ve gönderilmez. Mevcut geçmişi Gizlilik İzleri modülü temizler."),
            new[]
            {
                new TrackingValue(RegistryRoot.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System",
                    "PublishUserActivities", 0),
                new TrackingValue(RegistryRoot.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System",
                    "UploadUserActivities", 0),
            },
            SelectedByDefault: true, OpenTarget: "ms-settings:privacy-activityhistory") { PolicyNote = true },

        new("telemetry", L.N("Tanılama verisi"),
            L.N("İsteğe bağlı tanılama verisi gönderiliyor ya da düzey ilke ile sınırlanmamış."),
            L.N("Kapat, makine ilkesi olarak AllowTelemetry = 1 yazar: yalnızca \"Gerekli\" tanılama verisi gönderilir. Home ve Pro sürümlerinde Gerekli'nin altına inilemez; Windows Insider programı isteğe bağlı veri ister."),
            new[] { new TrackingValue(RegistryRoot.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1, true) },
            SelectedByDefault: true, OpenTarget: "ms-settings:privacy-feedback")
        { AlsoOffWhen = new[] { new TrackingValue(RegistryRoot.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", 1,
            true) }, PolicyNote = true },

        new("copilot", L.N("Windows Copilot (kenar çubuğu)"),
            L.N("Açık: Windows 11'in Copilot kenar çubuğu görev çubuğundan ve Win+C ile açılabiliyor."),
            L.N("Kapat, bu kullanıcı için TurnOffWindowsCopilot = 1 ilkesini yazar; Copilot düğmesi ve kenar çubuğu kalkar."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser, @"Software\Policies\Microsoft\Windows\WindowsCopilot",
                "TurnOffWindowsCopilot", 1) },
            SelectedByDefault: false)
        {
            // The switch applies on build 22621 only from update revision 2361, and on builds from
            // 22631 up to but not including the 24H2 build. Example: 22621 at revision 2000 is
            // excluded, 22631 is included, 26100 is excluded, and a null build is excluded.
            PolicyNote = true,
            AppliesTo = env => (env.Build == Windows11_22H2Build && env.Ubr >= 2361)
                || env.Build is >= 22631 and < Windows11_24H2Build,
        },

        new("edge-sidebar", L.N("Microsoft Edge kenar çubuğu (Copilot)"),
            L.N("Açık: Edge'in sağ kenar çubuğu ve oradaki Copilot düğmesi açık; Copilot açık sayfanın içeriğini okuyabilir."),
            L.N("Kapat, makine ilkesi olarak Edge için HubsSidebarEnabled = 0 yazar: kenar çubuğu (Copilot dâhil) tüm kullanıcılar için kapanır, kenar çubuğundaki diğer uygulamalar da gider. Edge yeniden başlatılınca etkinleşir ve edge://policy'de görünür; yeni Edge sürümlerinde araç çubuğundaki Copilot düğmesi ayrıca kalabilir. Edge \"Tarayıcınız kuruluşunuz tarafından yönetiliyor\" notunu gösterir; Geri al ilkeyi kaldırır."),
            new[] { new TrackingValue(RegistryRoot.LocalMachine, EdgePolicy, "HubsSidebarEnabled", 0) },
            SelectedByDefault: false) { AppliesTo = env => env.EdgeInstalled },

        new("recall", L.N("Recall anlık görüntüleri"),
            L.N("Açık: Recall ekranın anlık görüntülerini düzenli olarak kaydedip aranabilir hâle getirir."),
            L.N("Kapat, bu kullanıcı için DisableAIDataAnalysis = 1 ilkesini yazar: yeni anlık görüntü kaydedilmez. Özellik kaldırılmaz. Windows bu ilkeyle mevcut anlık görüntüleri de silebilir; Geri al yalnızca ilkeyi kaldırır, silinenleri geri getirmez."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser, @"Software\Policies\Microsoft\Windows\WindowsAI",
                "DisableAIDataAnalysis", 1) },
            SelectedByDefault: false)
        {
            // RecallFeatureEnabled must be exactly true, so both false and an unknown null state
            // hide this switch.
            PolicyNote = true,
            AppliesTo = env => env.Build >= Windows11_24H2Build && env.RecallFeatureEnabled == true,
        },

        new("click-to-do", "Click to Do",
            L.N("Açık: Click to Do (Windows tuşu + fare tıklaması) ekranın anlık görüntüsünü alıp içindeki metin ve görüntüler için yapay zekâ eylemleri önerir."),
            L.N("Kapat, bu kullanıcı için WindowsAI\\DisableClickToDo = 1 ilkesini yazar: Click to Do açılmaz. Özellik kaldırılmaz."),
            new[] { new TrackingValue(RegistryRoot.CurrentUser, @"Software\Policies\Microsoft\Windows\WindowsAI",
                "DisableClickToDo", 1) },
            SelectedByDefault: false)
        {
            // Both the build threshold and CopilotPlusPc must hold; with a null build the
            // comparison is false and the switch is hidden.
            PolicyNote = true,
            AppliesTo = env => env.Build >= Windows11_24H2Build && env.CopilotPlusPc,
        },
    ];
}
