/*
 * Builds the fixed catalog of repair tools from localized text, folder paths and step lists, and
 * only describes the work: nothing here runs a step. Build takes the system and per-user folders
 * from a KnownFolders instance, derives the target paths, and returns one RepairTool per id
 * constant. Each tool pairs an id with a group name, a title, a description, a kind, an ordered
 * step list, an elevation flag and a timeout. Step-kind tools carry their work in that list. The
 * SystemFiles and Launcher tools have an empty list and depend on their kind, or on OpenTarget for
 * launchers.
 */
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>Onarım araçlarının kataloğu. Hepsi Windows'un hazır araçları ve komutlarıdır;
/// dışarıdan bir dosya indirilmez.</summary>
public static class RepairCatalog
{
    /// <summary>
    /// Two action names. They are separate from the tool ids below and are not passed to any tool
    /// that Build creates.
    /// </summary>
    public const string ActionRun = "run";
    public const string ActionOpen = "open";

    /// <summary>
    /// Stable tool ids. Each of the 14 constants is used exactly once in Build, as the first
    /// argument of its RepairTool. Unlike the titles and descriptions, these strings are never
    /// localized, so they stay the same in every language.
    /// </summary>
    public const string WindowsUpdateReset = "windows-update-reset";
    public const string NetworkReset = "network-reset";
    public const string FlushDns = "flush-dns";
    public const string StoreReset = "store-reset";
    public const string IconCache = "icon-cache";
    public const string ExplorerRestart = "explorer-restart";
    /// <summary>
    /// The SearchRebuild tool sets the SetupCompletedSuccessfully DWORD to 0 under HKLM before it
    /// stops and starts WSearch. The value has to be in place before the restart so the service
    /// reads it as it starts.
    /// </summary>
    public const string SearchRebuild = "search-rebuild";
    public const string SpoolerReset = "spooler-reset";
    public const string TimeSync = "time-sync";
    /// <summary>
    /// This is the only id whose tool uses RepairToolKind.SystemFiles. Its step list is empty and
    /// it has the longest timeout in the catalog, 45 minutes.
    /// </summary>
    public const string SystemFiles = "system-files";
    /// <summary>
    /// This id and the three below it are the Launcher tools. Each has no steps, a zero timeout and
    /// an OpenTarget naming the program or console to open.
    /// </summary>
    public const string MemoryDiagnostic = "memory-diagnostic";
    public const string DeviceManager = "device-manager";
    public const string EventViewer = "event-viewer";
    public const string SystemRestore = "system-restore";

    /// <summary>
    /// These are expression-bodied properties, so L.T runs again on every read and the group name
    /// follows the current language. Several tools share one group. The returned list matches these
    /// names as strings, not by reference.
    /// </summary>
    public static string GroupUpdate => L.T("Windows Update ve Mağaza");
    public static string GroupNetwork => L.T("Ağ");
    public static string GroupExplorer => L.T("Gezgin");
    public static string GroupServices => L.T("Sistem servisleri");
    public static string GroupSystemFiles => L.T("Sistem dosyaları");
    public static string GroupTools => L.T("Windows araçları");

    /// <summary>
    /// Each call builds a new 14-element array, and the text is translated at that moment. Calling
    /// Build again after a language change gives a list in the new language. The paths come from
    /// two members of f, SystemRoot and LocalAppData, and nothing else on f is read.
    /// </summary>
    public static IReadOnlyList<RepairTool> Build(KnownFolders f)
    {
        // With SystemRoot at C:\Windows, su is C:\Windows\SoftwareDistribution. The Windows Update
        // tool renames this folder to SoftwareDistribution.eski and also uses it as its Path. The
        // rename step comes after all three services are stopped.
        var su = Path.Combine(f.SystemRoot, "SoftwareDistribution");
        // This is the catroot2 folder under System32. It is used only by the second rename step of
        // the Windows Update tool. The tool stops three services and starts them again in reverse
        // order: cryptsvc, bits, wuauserv.
        var cat = Path.Combine(f.SystemRoot, "System32", "catroot2");
        // This is the print queue folder. The SpoolerReset tool deletes every file in it that
        // matches "*.*", and it does so between stopping and starting Spooler. The same path is
        // also that tool's Path.
        var spool = Path.Combine(f.SystemRoot, "System32", "spool", "PRINTERS");
        // The Explorer cache folder under LocalAppData. IconCache deletes the iconcache_*.db files
        // here, then IconCache.db in LocalAppData itself, and this folder is its Path. Its steps
        // kill explorer.exe first and launch it again last, so the deletes run while the process
        // is closed.
        var explorer = Path.Combine(f.LocalAppData, "Microsoft", "Windows", "Explorer");

        // The array order sets the order of tools. It is not sorted by group, since StoreReset
        // belongs to GroupUpdate but comes after two network tools. The elevation flag is false
        // only for FlushDns, StoreReset, IconCache, ExplorerRestart and the four launchers.
        // FlushDns is the only tool with RetryElevatedOnFailure. Only three tools set Path:
        // WindowsUpdateReset, IconCache and SpoolerReset. The timeouts run from 30 seconds
        // (FlushDns, StoreReset) to 45 minutes (SystemFiles), and TimeSpan.Zero is used only by
        // launchers.
        return new RepairTool[]
        {
            new(WindowsUpdateReset, GroupUpdate,
                L.T("Windows Update bileşenlerini sıfırla"),
                L.T("Ne yapar: Windows Update (wuauserv), BITS ve Şifreleme (cryptsvc) servislerini durdurur; indirme önbelleğini (SoftwareDistribution) ve katalog önbelleğini (catroot2) '.eski' adıyla kenara alır; servisleri yeniden başlatır. Ne zaman: güncellemeler takılıyor, indirme %0'da bekliyor ya da 0x80070002 / 0x80244022 gibi hatalar veriyorsa. Yüklü güncellemelere dokunmaz; yalnızca Ayarlar'daki güncelleme geçmişi listesi boşalır. Aynı adda eski bir '.eski' yedeği varsa silinir; sorun çıkmazsa '.eski' klasörlerini siz de silebilirsiniz (yalnızca indirilmiş güncelleme dosyalarıdır). Yönetici yetkisi ister, 1–3 dakika sürer."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.StopService("wuauserv"),
                    RepairStep.StopService("bits"),
                    RepairStep.StopService("cryptsvc"),
                    RepairStep.RenameDirectory(su, "SoftwareDistribution.eski"),
                    RepairStep.RenameDirectory(cat, "catroot2.eski"),
                    RepairStep.StartService("cryptsvc"),
                    RepairStep.StartService("bits"),
                    RepairStep.StartService("wuauserv"),
                },
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(5),
                ActionLabel: L.T("Sıfırla"),
                AfterNote: L.T("Bir sonraki güncelleme denetiminde Windows klasörleri yeniden oluşturur; ilk denetim her zamankinden " +
                    "uzun sürebilir."),
                Path: su),
            new(NetworkReset, GroupNetwork,
                L.T("Ağ yığınını sıfırla"),
                L.T("Ne yapar: Winsock kataloğunu (netsh winsock reset) ve TCP/IP yığınını (netsh int ip reset) varsayılana döndürür, DNS önbelleğini boşaltır. Ne zaman: ağ bağlı görünüyor ama 'İnternet yok' diyorsa, bir VPN ya da güvenlik yazılımı kaldırıldıktan sonra bağlantı bozulduysa. Üçüncü taraf ağ katmanları (LSP) ve elle girilmiş IP ayarları silinir; statik IP kullanıyorsanız yeniden girmeniz gerekir. Bağlantı kesilmesin diye 'ipconfig /release' çalıştırılmaz. Yönetici yetkisi ister."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.Command("netsh", "winsock", "reset"),
                    RepairStep.Command("netsh", "int", "ip", "reset"),
                    RepairStep.Command("ipconfig", "/flushdns"),
                },
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(2),
                ActionLabel: L.T("Sıfırla"), AfterNote: L.T("Değişiklikler bilgisayar yeniden başlatılınca etkili olur.")),
            new(FlushDns, GroupNetwork,
                L.T("DNS önbelleğini temizle"),
                L.T("Ne yapar: son ziyaret edilen alan adlarının çözümleme önbelleğini boşaltır (ipconfig /flushdns). Ne zaman: bir site taşındıktan / DNS ayarı değiştikten sonra eski adrese gidiyorsa ya da 'sunucu bulunamadı' hataları geçmiyorsa. Zararsızdır; ilk bağlantılar bir kez biraz daha yavaş olur. Önce yetkisiz denenir, gerekirse UAC ile yinelenir."),
                RepairToolKind.Steps,
                new[] { RepairStep.Command("ipconfig", "/flushdns") },
                RequiresElevation: false, Timeout: TimeSpan.FromSeconds(30),
                ActionLabel: L.T("Temizle"), RetryElevatedOnFailure: true),
            new(StoreReset, GroupUpdate,
                L.T("Microsoft Store önbelleğini sıfırla"),
                L.T("Ne yapar: Mağaza'nın önbelleğini temizler ve Mağaza'yı açar (wsreset.exe); boş bir pencere kısa süre görünüp kapanır. Ne zaman: Mağaza açılmıyor, boş kalıyor ya da indirmeler takılıyorsa. Yüklü uygulamalara ve hesaba dokunmaz; yönetici yetkisi istemez."),
                RepairToolKind.Steps,
                new[] { RepairStep.Launch("wsreset.exe") },
                RequiresElevation: false, Timeout: TimeSpan.FromSeconds(30),
                ActionLabel: L.T("Sıfırla"), AfterNote: L.T("wsreset.exe bitince Mağaza kendiliğinden açılır.")),
            new(IconCache, GroupExplorer,
                L.T("Simge önbelleğini yenile"),
                L.T("Ne yapar: Gezgin'i kapatır, simge önbellek dosyalarını (iconcache_*.db ve IconCache.db) siler, Gezgin'i yeniden başlatır; Windows önbelleği yeniden oluşturur. Ne zaman: simgeler boş, yanlış ya da eski görünüyorsa. Açık Gezgin pencereleri kapanır, masaüstü ve görev çubuğu birkaç saniye kaybolur. Yönetici yetkisi istemez; Vallevan yönetici olarak çalışıyorsa Gezgin de yönetici olarak açılır (istemiyorsanız oturumu kapatıp açın)."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.KillProcess("explorer.exe"),
                    RepairStep.DeleteFiles(explorer, "iconcache_*.db"),
                    RepairStep.DeleteFiles(f.LocalAppData, "IconCache.db"),
                    RepairStep.Launch("explorer.exe"),
                },
                RequiresElevation: false, Timeout: TimeSpan.FromMinutes(1),
                ActionLabel: L.T("Yenile"),
                Path: explorer),
            new(ExplorerRestart, GroupExplorer,
                L.T("Explorer'ı yeniden başlat"),
                L.T("Ne yapar: explorer.exe sürecini sonlandırıp yeniden başlatır (görev çubuğu, Başlat menüsü ve masaüstü dâhil). Ne zaman: görev çubuğu yanıt vermiyor, sağ tık menüsü değişiklikleri görünmüyor ya da Gezgin takıldıysa. Açık Gezgin pencereleri kapanır; diğer programlar etkilenmez. Vallevan yönetici olarak çalışıyorsa Gezgin de yönetici olarak açılır."),
                RepairToolKind.Steps,
                new[] { RepairStep.KillProcess("explorer.exe"), RepairStep.Launch("explorer.exe") },
                RequiresElevation: false, Timeout: TimeSpan.FromMinutes(1),
                ActionLabel: L.T("Yeniden başlat")),
            new(SearchRebuild, GroupServices,
                L.T("Windows Search dizinini yeniden oluştur"),
                L.T("Ne yapar: Windows Search'e kurulumun tamamlanmadığını söyler (SetupCompletedSuccessfully = 0) ve WSearch servisini yeniden başlatır; dizin sıfırdan kurulur. Ne zaman: Başlat menüsü ya da Gezgin araması var olan dosyaları bulamıyorsa, arama çok yavaşsa. Yönetici yetkisi ister."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.SetDword(RegistryRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows Search", "SetupCompletedSuccessfully", 0),
                    RepairStep.StopService("WSearch"),
                    RepairStep.StartService("WSearch"),
                },
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(3),
                ActionLabel: L.T("Yeniden oluştur"),
                AfterNote: L.T("Dizin arka planda yeniden oluşturulur; dosya sayısına göre saatler sürebilir, bu sırada arama " +
                    "sonuçları eksik olur.")),
            new(SpoolerReset, GroupServices,
                L.T("Yazdırma biriktiricisini sıfırla"),
                L.T("Ne yapar: Yazdırma Biriktiricisi (Spooler) servisini durdurur, kuyruk klasöründeki (System32\\spool\\PRINTERS) takılı işleri siler, servisi yeniden başlatır. Ne zaman: bir belge kuyrukta takılı kalıp silinemiyorsa, yazıcı 'çevrimdışı' görünüp yanıt vermiyorsa. Bekleyen tüm yazdırma işleri gider; yazıcılar ve sürücüler korunur. Yönetici yetkisi ister."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.StopService("Spooler"),
                    RepairStep.DeleteFiles(spool, "*.*"),
                    RepairStep.StartService("Spooler"),
                },
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(2),
                ActionLabel: L.T("Sıfırla"), Path: spool),
            new(TimeSync, GroupServices,
                L.T("Saati eşitle"),
                L.T("Ne yapar: Windows Saati servisini (w32time) başlatır ve saati zaman sunucusuyla hemen eşitler (w32tm /resync). Ne zaman: saat yanlışsa ve bu yüzden HTTPS siteleri sertifika hatası veriyor, Mağaza ya da güncellemeler oturum açamıyorsa. Ağ bağlantısı gerekir; yönetici yetkisi ister."),
                RepairToolKind.Steps,
                new[]
                {
                    RepairStep.StartService("w32time", true),
                    RepairStep.Command("w32tm", "/resync"),
                },
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(1),
                ActionLabel: L.T("Eşitle")),
            new(SystemFiles, GroupSystemFiles,
                L.T("Sistem dosyalarını denetle / onar"),
                L.T("Ne yapar: 'sfc /scannow' korunan sistem dosyalarını denetleyip bozuk olanları bileşen deposundan onarır; 'DISM /RestoreHealth' bileşen deposunun kendisini Windows Update'ten onarır (sfc onaramadığında sırada budur). Ne zaman: açıklanamayan çökmeler, eksik sistem dosyası hataları, güncelleme kurulamıyorsa. İkisi de yönetici yetkisi ister ve 5–20 dakika sürebilir; sonuç burada özetlenir, çıktı %APPDATA%\\Vallevan altına yazılır. Sistem Sağlığı modülündeki eylemlerle aynıdır."),
                RepairToolKind.SystemFiles,
                Array.Empty<RepairStep>(),
                RequiresElevation: true, Timeout: TimeSpan.FromMinutes(45),
                ActionLabel: L.T("Çalıştır")),
            new(MemoryDiagnostic, GroupTools,
                L.T("Bellek tanılama"),
                L.T("Ne yapar: Windows Bellek Tanılama aracını açar; bir sonraki yeniden başlatmada RAM sınanır (birkaç dakika, bilgisayar bu sırada kullanılamaz), sonuç oturum açınca bildirilir. Ne zaman: rastgele mavi ekranlar, çökmeler ya da bozuk dosya hataları yaşıyorsanız."),
                RepairToolKind.Launcher,
                Array.Empty<RepairStep>(),
                RequiresElevation: false, Timeout: TimeSpan.Zero,
                ActionLabel: L.T("Başlat"), OpenTarget: "mdsched.exe"),
            new(DeviceManager, GroupTools,
                L.T("Aygıt Yöneticisi"),
                L.T("Ne yapar: Aygıt Yöneticisi'ni açar (sürücü güncelleme, geri alma, devre dışı bırakma). Ne zaman: bir aygıt sarı ünlemle görünüyor, ses / Wi-Fi / yazıcı çalışmıyorsa. Sorunlu aygıtların listesi Sürücüler modülünde."),
                RepairToolKind.Launcher,
                Array.Empty<RepairStep>(),
                RequiresElevation: false, Timeout: TimeSpan.Zero,
                ActionLabel: L.T("Aç"), OpenTarget: "devmgmt.msc"),
            new(EventViewer, GroupTools,
                L.T("Olay Görüntüleyici"),
                L.T("Ne yapar: Windows olay günlüklerini açar (Sistem, Uygulama). Ne zaman: bir çökmenin ya da servis hatasının ayrıntısını görmek için; son 24 saatin hata özeti Sistem Sağlığı modülünde."),
                RepairToolKind.Launcher,
                Array.Empty<RepairStep>(),
                RequiresElevation: false, Timeout: TimeSpan.Zero,
                ActionLabel: L.T("Aç"), OpenTarget: "eventvwr.msc"),
            new(SystemRestore, GroupTools,
                L.T("Sistem Geri Yükleme"),
                L.T("Ne yapar: Sistem Geri Yükleme sihirbazını açar (rstrui.exe); sistem dosyalarını, sürücüleri ve kayıt defterini önceki bir geri yükleme noktasına döndürür, kişisel dosyalara dokunmaz. Ne zaman: bir sürücü ya da program kurulumundan sonra sistem bozulduysa. Sistem Koruması kapalıysa geri yükleme noktası yoktur; sihirbaz bunu söyler."),
                RepairToolKind.Launcher,
                Array.Empty<RepairStep>(),
                RequiresElevation: false, Timeout: TimeSpan.Zero,
                ActionLabel: L.T("Aç"), OpenTarget: "rstrui.exe"),
        };
    }
}
