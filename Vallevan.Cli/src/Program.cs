/*
 * Holds the command line's help text in Turkish and English, plus small helpers for confirmation
 * answers, date formatting and taking an option from an argument list. It also holds three command
 * handlers: a hardware and OS inventory printer, a module table, and an offline explanation
 * lookup. Each handler receives the platform and the remaining arguments as a mutable list and
 * returns the process exit code. Handlers strip the options they know (such as --json) before
 * reading positional values, so removal must come first. L.IsEnglish is read on every call to pick
 * the help text, the yes words and the date pattern.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Explain;
using Vallevan.Core.Hardware;

namespace Vallevan.Cli;

/// <summary>
/// Vallevan komut satırı. Modüller komutlara bağlıdır: yeni modül gelince
/// buraya hiçbir şey eklenmez.
/// Komutların Türkçe sözcük biçimleri de geçerlidir (bilgi, tara,
/// acikla, programlar, sürücüler ...). Dil Ayarlar'dan, VALLEVAN_DIL'den
/// ya da sistemçe belirlenir; --dil en|tr her şeyi geçersiz kılar.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// Turkish help text as a raw string literal: the indentation of the closing quotes is stripped
    /// from every line, so the columns line up as written. Command words here are the Turkish
    /// forms.
    /// </summary>
    private const string Usage =
        """
        Vallevan — sistem bakımı (komut satırı)

        Kullanım:
          vallevan-cli bilgi                          Sistem özeti
          vallevan-cli sistem-bilgisi [--json]        Donanım ve işletim sistemi dökümü (işlemci, bellek, ekran kartı,
                                                   anakart, diskler, ağ, pil, ekranlar); yalnızca okur, gönderilmez
          vallevan-cli modüller                       Modül listesi
          vallevan-cli tara [modül ...] [--tümü] [--json]
                                                   Tarar; modül verilmezse hızlı bakım kümesi
          vallevan-cli otonom [durum|kur|kaldir]      Otonom bakım: güvenli temizlik, onarım ve güncellemeleri hemen yapar,
                                                   onay isteyenleri listeler (durum: son tur ve görev; kur / kaldir:
                                                   zamanlayıcı görevi ve oturum açılışında arka plandaki Vallevan)
          vallevan-cli temizle --otomatik [modül ...]    Güvenli onarımları (açma, koruma ekleme) sormadan uygular
          vallevan-cli temizle <modül ...> [--evet] [--yetkisiz] [--bildir]
                                                   Tarar ve başta işaretli gelen bulguları uygular
                                                   (--yetkisiz: yetki isteyenleri atla; --bildir: bitince masaüstü bildirimi;
                                                   Windows'ta ayrıca yeni başlangıç girdisi varsa bildirir)
          vallevan-cli baslangic-izle [--json]        Başlangıç girdilerini son denetimle karşılaştırır, yenileri yazar
                                                   (Windows; ilk çalıştırma yalnızca tabanı kaydeder)
          vallevan-cli rapor [modül ...] [--çıktı dosya.html]
                                                   Tarar ve tek dosyalık HTML rapor yazar; sağlık puanı ve
                                                   sağlık eğilimleri (disk doluluğu tahmini, SMART, pil) de yazılır
          vallevan-cli izle [saniye]                  Canlı CPU / bellek / ağ örnekleri
          vallevan-cli dns-testi                      DNS sunucularını ölçer ve sıralar (yalnızca DNS sorgusu gönderir)
          vallevan-cli dns-testi --kullan <ad> [--evet]
                                                   DNS'i değiştirir: cloudflare, google, quad9, adguard, cloudflare-aile
                                                   ya da IPv4 adres(ler)i; önceki ayar kaydedilir
          vallevan-cli dns-testi --otomatik|--geri-al [--evet]
                                                   Otomatik (DHCP) DNS'e / Vallevan'tan önceki ayara döner
          vallevan-cli parola-denetle                 Bir parolanın bilinen sızıntılarda görülüp görülmediği (Have I Been
                                                   Pwned, k-anonimlik): parola ekranda görünmeden sorulur, argüman olarak
                                                   verilmez; yalnızca SHA-1 özetinin ilk 5 karakteri gönderilir
                                                   (çıkış: 0 görülmedi, 10 görüldü, 1 hata)
          vallevan-cli disk-haritasi [yol] [--derinlik N] [--en-buyuk N]
                                                   Klasörü (verilmezse ev dizinini) tarar; yeri kaplayan
                                                   klasörleri N seviye ağaç olarak (varsayılan 2) ve en büyük
                                                   N dosyayı (varsayılan 20) yazar. Bağlara ve başka diske girmez
          vallevan-cli zamanla [durum|haftalik|gunluk|kaldir]
                                                   Otomatik bakım zamanlayıcısı (systemd / Görev Zamanlayıcı)
          vallevan-cli guncelle --denetle             Yeni sürüm var mı? (çıkış: 0 güncel, 10 yeni sürüm var, 1 hata)
          vallevan-cli guncelle                       Yeni sürümü indirir, doğrular (SHA-256) ve kurar
                                                   (.deb kurulumunda yönetici parolası sorulur)
          vallevan-cli guncellemeler [--hepsi] [--evet]
                                                   Programların güncellemeleri (Windows: winget / Microsoft Store,
                                                   Linux: APT / snap / flatpak): kurulu → yeni sürüm, kaynak, yayımcı.
                                                   --hepsi işaretlileri sırayla kurar, her programın sonucunu yazar;
                                                   açık programlar için önce sorar (çıkış: 0 güncel, 10 güncelleme var)
          vallevan-cli degisiklikler [--gun N] [--json]
                                                   Vallevan'ın son N günde (varsayılan 30) yaptığı değişiklikler,
                                                   geri alınıp alınamayacaklarıyla
          vallevan-cli degisiklikler --geri-al <kimlik> [--evet]
                                                   Bir değişikliği geri alır (önce sorar; kimliğin ilk 4+ karakteri yeter)
          vallevan-cli suruculer [--json]             Sürücü güncellemeleri: Windows'ta Windows Update'in önerdiği sürücüler
                                                   (kurulu → yeni sürüm, boyut) ve eksik oyun / uygulama bileşenleri (Visual
                                                   C++, DirectX); Linux'ta ubuntu-drivers ve fwupd. Vallevan'ın kendi sürücü
                                                   veritabanı yoktur (çıkış: 0 güncel, 10 güncelleme var, 1 hata)
          vallevan-cli suruculer --guncelle [--hepsi] [--evet]
                                                   Önerilenleri kurar (--hepsi: isteğe bağlılar da); önce geri yükleme noktası
                                                   ve şu anki sürücünün yedeği, her sürücü geri alınabilir (yönetici ister)
          vallevan-cli programlar                     Paket yöneticisiyle kurulmuş programlar (Windows: winget;
                                                   Linux: elle kurulmuş APT paketleri, snap, flatpak)
          vallevan-cli programlar --disa-aktar <dosya>
                                                   Listeyi Vallevan JSON dosyasına yazar (başka bilgisayara taşımak için)
          vallevan-cli programlar --ice-aktar <dosya> [--evet]
                                                   Dosyayı okur, kurulu / eksik / bu sistemde kurulamayanları gösterir,
                                                   onaydan sonra eksikleri paket yöneticisiyle kurar
          vallevan-cli kaldir "<yol>" [--evet] [--sessiz] [--zorla]
                                                   Programı A'dan Z'ye kaldırır (Windows; Gezgin'deki "Vallevan ile kaldır"):
                                                   yol kısayol, exe, klasör ya da kayit:HKLM\...\Uninstall\<ad>. Önce
                                                   kendi kaldırıcısı, sonra kalan klasörler, kısayollar, kayıt defteri,
                                                   servisler, görevler, güvenlik duvarı kuralları (yedekli). --evet
                                                   olmadan yalnızca listeler; --sessiz: sessiz kaldırıcı; --zorla:
                                                   kaldırıcı bitmese de kalıntıları sil (çıkış: 3 yönetici gerekli)
          vallevan-cli izle-kur "<kurulum.exe|.msi>"  Kurulumu izler (Windows): önce ve sonra Program Files, ProgramData,
                                                   AppData, Başlat menüsü, masaüstü, kayıt defteri, servisler, görevler ve
                                                   güvenlik duvarı kaydedilir (içerik değil, ad / boyut / zaman); kurulumun
                                                   ekledikleri yeni programın kurulum kaydına yazılır, "kaldir" bunları da
                                                   siler (çıkış: 0 kayıt tutuldu, 1 tutulamadı)
          vallevan-cli parcala "<yol>"... [--evet] [--gecis 1|3]
                                                   Dosya ve klasörleri kurtarılamayacak biçimde siler (Windows): içerik
                                                   rastgele veriyle (3 geçişte sıfır, bir, rastgele) yazılır, ad değişir,
                                                   silinir. Windows, Program Files, ProgramData ve Vallevan'ın klasörleri asla.
                                                   SSD'lerde ve eşitlenen klasörlerde garanti edilemez. --evet olmadan
                                                   yalnızca listeler; geri alınamaz
          vallevan-cli acikla <modül> [<bulgu-kimliği>]
                                                   "Bunu açıkla": bulgu türünün ne olduğu, neden önemli olduğu (ya da
                                                   olmadığı) ve ne yapılabileceği; kimlik verilmezse modülün bütün
                                                   açıklamaları. Tarama yapmaz, hiçbir yere bağlanmaz
          vallevan-cli telefonlar [--gecmis] [--json] Eşli telefonlar ve yerel ağdan gönderdikleri son sağlık özetleri
                                                   (--gecmis: son 30 özet); port açmaz
          vallevan-cli telefonlar --kaldir <kimlik|ad> [--evet]
                                                   Telefonun eşlemesini ve saklanan özetlerini siler (önce sorar)
          vallevan-cli indir <adres> [--klasor X] [--baglanti N] [--sha256 H] [--mp4]
                                                   Dosyayı bölümlü indirir (en çok 16 bağlantı, varsayılan 8) ve
                                                   ilerlemeyi yazar; Ctrl+C duraklatır, aynı komut kaldığı yerden
                                                   sürer. HLS (.m3u8) şifresizse birleştirilir (--mp4: ffmpeg ile).
                                                   --sayfa [--kalite 1080p|720p|mp3|m4a]: sayfadaki video yt-dlp ile

        Genel seçenekler:
          --ev <dizin>      Ev dizini yerine bu dizini tara (deneme alanı)
          --ayar <dizin>    Ayar ve geçmiş dosyalarının yeri
          --dil en|tr       Çıktı dili (yoksa VALLEVAN_DIL, sonra Ayarlar › Dil, sonra sistemin dili)

        Örnek: vallevan-cli tara junk privacy --json > rapor.json
        """;

    /// <summary>
    /// English help text with the same layout. It adds a paragraph mapping each English command to
    /// its Turkish name. It notes that options such as --evet keep their Turkish spelling in both
    /// languages, so scripts pass the same flags whatever the output language.
    /// </summary>
    private const string UsageEn =
        """
        Vallevan — system care (command line)

        Usage:
          vallevan-cli info                           System summary
          vallevan-cli system-info [--json]           Hardware and operating system details (processor, memory, graphics card,
                                                   motherboard, disks, network, battery, displays); read only, nothing is sent
          vallevan-cli modules                        List of modules
          vallevan-cli scan [module ...] [--tumu] [--json]
                                                   Scans; without modules, the quick care set (--tumu: every module)
          vallevan-cli autocare [status|setup|remove] Autonomous maintenance: does safe cleanup, repairs and updates right away
                                                   and lists what needs your approval (status: last run and task;
                                                   setup / remove: scheduled task and Vallevan in the background at sign-in)
          vallevan-cli clean --otomatik [module ...]  Applies safe fixes (turning something on, adding protection) without asking
          vallevan-cli clean <module ...> [--evet] [--yetkisiz] [--bildir]
                                                   Scans and applies the items selected by default
                                                   (--evet: don't ask; --yetkisiz: skip items that need administrator
                                                   rights; --bildir: desktop notification when done; on Windows it also
                                                   reports new startup entries)
          vallevan-cli startup-watch [--json]         Compares startup entries with the last check and lists new ones
                                                   (Windows; the first run only saves the baseline)
          vallevan-cli report [module ...] [--cikti file.html]
                                                   Scans and writes a single-file HTML report (--cikti: output file),
                                                   including the health score and health trends (disk fill-up estimate,
                                                   SMART, battery)
          vallevan-cli monitor [seconds]              Live CPU / memory / network samples
          vallevan-cli dns-test                       Measures and ranks DNS servers (sends only DNS queries)
          vallevan-cli dns-test --kullan <name> [--evet]
                                                   Switches DNS (--kullan: use): cloudflare, google, quad9, adguard,
                                                   cloudflare-aile or IPv4 address(es); the previous setting is saved
          vallevan-cli dns-test --otomatik|--geri-al [--evet]
                                                   Returns to automatic (DHCP) DNS / to the setting before Vallevan (undo)
          vallevan-cli password-check                 Whether a password has appeared in known leaks (Have I Been Pwned,
                                                   k-anonymity): the password is asked without showing it on screen, never
                                                   given as an argument; only the first 5 characters of its SHA-1 hash are
                                                   sent (exit code: 0 not seen, 10 seen, 1 error)
          vallevan-cli disk-map [path] [--derinlik N] [--en-buyuk N]
                                                   Scans a folder (your home folder if none is given); writes the folders
                                                   that take up space as a tree N levels deep (--derinlik, default 2) and
                                                   the N largest files (--en-buyuk, default 20). Doesn't follow links or
                                                   enter other disks
          vallevan-cli schedule [status|weekly|daily|remove]
                                                   Automatic care scheduler (systemd / Task Scheduler)
          vallevan-cli update --denetle               Is there a new version? (only checks; exit code: 0 up to date,
                                                   10 new version available, 1 error)
          vallevan-cli update                         Downloads, verifies (SHA-256) and installs the new version
                                                   (a .deb install asks for the administrator password)
          vallevan-cli software-updates [--hepsi] [--evet]
                                                   Program updates (Windows: winget / Microsoft Store, Linux: APT / snap /
                                                   flatpak): installed → new version, source, publisher. --hepsi (all)
                                                   installs the selected ones one by one and prints each program's result;
                                                   asks first about open programs (exit code: 0 up to date, 10 updates)
          vallevan-cli changes [--gun N] [--json]     Changes Vallevan made in the last N days (default 30),
                                                   and whether each can be undone
          vallevan-cli changes --geri-al <id> [--evet]
                                                   Undoes one change (asks first; the first 4+ characters of the ID are enough)
          vallevan-cli drivers [--json]               Driver updates: on Windows, the drivers Windows Update offers (installed →
                                                   new version, size) and missing game / app components (Visual C++,
                                                   DirectX); on Linux, ubuntu-drivers and fwupd. Vallevan has no driver database
                                                   of its own (exit code: 0 up to date, 10 updates available, 1 error)
          vallevan-cli drivers --guncelle [--hepsi] [--evet]
                                                   Installs the recommended ones (--guncelle: update; --hepsi: optional ones
                                                   too); a restore point and a backup of the current driver come first, and
                                                   each driver can be undone (needs administrator rights)
          vallevan-cli programs                       Programs installed with a package manager (Windows: winget;
                                                   Linux: manually installed APT packages, snap, flatpak)
          vallevan-cli programs --disa-aktar <file>
                                                   Exports the list to a Vallevan JSON file (to move to another computer)
          vallevan-cli programs --ice-aktar <file> [--evet]
                                                   Imports the file: shows what's installed, missing or can't be installed
                                                   on this system, then installs the missing ones with the package manager
                                                   after you confirm
          vallevan-cli uninstall "<path>" [--evet] [--sessiz] [--zorla]
                                                   Removes a program from A to Z (Windows; "Uninstall with Vallevan" in File
                                                   Explorer): the path can be a shortcut, an exe, a folder or
                                                   kayit:HKLM\...\Uninstall\<name>. First its own uninstaller, then the
                                                   leftover folders, shortcuts, registry, services, tasks and firewall rules
                                                   (backed up). Without --evet it only lists them; --sessiz: silent
                                                   uninstaller; --zorla: delete the leftovers even if the uninstaller didn't
                                                   finish (exit code 3: administrator rights needed)
          vallevan-cli monitor-install "<setup.exe|.msi>"
                                                   Watches an installation (Windows): Program Files, ProgramData, AppData,
                                                   the Start menu, desktop, registry, services, tasks and firewall are
                                                   recorded before and after (names, sizes and times, not contents); what
                                                   the installer added goes into the new program's install log, and
                                                   "uninstall" removes it too (exit code: 0 log saved, 1 not saved)
          vallevan-cli shred "<path>"... [--evet] [--gecis 1|3]
                                                   Deletes files and folders beyond recovery (Windows): the contents are
                                                   overwritten with random data (3 passes: zeros, ones, random), renamed and
                                                   deleted. Never Windows, Program Files, ProgramData or Vallevan's folders.
                                                   Not guaranteed on SSDs or in synced folders. Without --evet it only
                                                   lists them (--gecis: passes); can't be undone
          vallevan-cli explain <module> [<finding-id>]
                                                   "Explain this": what the kind of finding is, why it matters (or
                                                   doesn't) and what you can do; without an ID, all of the module's
                                                   explanations. Doesn't scan or connect anywhere
          vallevan-cli phones [--gecmis] [--json]     Paired phones and the latest health summaries they sent over the local
                                                   network (--gecmis: history, the last 30 summaries); opens no port
          vallevan-cli phones --kaldir <id|name> [--evet]
                                                   Removes the phone's pairing and deletes its saved summaries (asks first)
          vallevan-cli download <url> [--klasor X] [--baglanti N] [--sha256 H] [--mp4]
                                                   Downloads a file in segments (up to 16 connections, default 8) and
                                                   shows progress (--klasor: folder, --baglanti: connections); Ctrl+C
                                                   pauses, the same command resumes. Unencrypted HLS (.m3u8) is joined
                                                   (--mp4: with ffmpeg). --sayfa [--kalite 1080p|720p|mp3|m4a]: the
                                                   video on a web page, with yt-dlp

        General options:
          --ev <dir>        Scan this folder instead of your home folder (a test area)
          --ayar <dir>      Where settings and history files are kept
          --dil en|tr       Output language (otherwise VALLEVAN_DIL, then Settings › Language, then the system language)

        Commands also work with their Turkish names: info = bilgi, system-info = sistem-bilgisi, modules = moduller,
        scan = tara, clean = temizle, startup-watch = baslangic-izle, report = rapor, monitor = izle, dns-test = dns-testi,
        password-check = parola-denetle, disk-map = disk-haritasi, schedule = zamanla (status = durum, weekly = haftalik,
        daily = gunluk, remove = kaldir), update = guncelle, software-updates = guncellemeler, autocare = otonom, drivers = suruculer,
        changes = degisiklikler, programs = programlar, uninstall = kaldir, monitor-install = izle-kur, shred = parcala,
        download = indir, explain = acikla, phones = telefonlar, help = yardim. Options keep their Turkish names in both
        languages (--evet = yes: don't ask for confirmation).

        Example: vallevan-cli scan junk privacy --json > report.json
        """;

    /// <summary>
    /// Evaluated on each access rather than cached, so the help printed follows L.IsEnglish at the
    /// moment it is shown.
    /// </summary>
    private static string UsageText => L.IsEnglish ? UsageEn : Usage;

    /// <summary>
    /// Girdi tam anlamıyla "e" veya "evet" ise doğru. Böylece
    /// "evetmi" gibi yanlış girdilerle yıkıcı bir işlem uygulanmaz.
    /// </summary>
    internal static bool Confirm(string question)
    {
        // Write, not WriteLine, keeps the cursor on the question's line so the answer is typed
        // right after it.
        Console.Write(question);
        // ReadLine returns null once standard input is closed or exhausted; IsYes treats null as
        // no, so a piped or detached run never confirms by accident.
        return IsYes(Console.ReadLine());
    }

    /// <summary>
    /// The answer is trimmed and lower-cased with invariant rules, then compared as a whole word. "
    /// Evet " becomes "evet" and passes, while "evetmi" or "ev" fail. "e" and "evet" are accepted
    /// in both languages; "y" and "yes" only when L.IsEnglish is true. A null answer falls through
    /// both checks and yields false.
    /// </summary>
    internal static bool IsYes(string? answer) =>
        answer?.Trim().ToLowerInvariant() is "e" or "evet" ||
        (L.IsEnglish && answer?.Trim().ToLowerInvariant() is "y" or "yes");

    /// <summary>Tarihler seçili dilde.</summary>
    internal static string FormatDate(IFormattable value) =>
        value.ToString(L.IsEnglish ? "MMM d, yyyy" : "dd.MM.yyyy", L.Culture);

    /// <summary>
    /// Same choice of pattern as FormatDate with a 24-hour time appended. English uses the
    /// culture's abbreviated month name before the day; the other pattern is zero-padded
    /// day.month.year.
    /// </summary>
    internal static string FormatDateTime(IFormattable value) =>
        value.ToString(L.IsEnglish ? "MMM d, yyyy HH:mm" : "dd.MM.yyyy HH:mm", L.Culture);

    /// <summary>
    /// A status message counts as finished if it equals the literal "Bitti" or its L.T form, so it
    /// matches whichever of the two spellings a caller produces.
    /// </summary>
    private static bool IsDoneMessage(string message) => message == "Bitti" || message == L.T("Bitti");

    /// <summary>
    /// Pulls a "--name value" pair out of the list and returns the value, mutating args so later
    /// positional parsing no longer sees either token.
    /// </summary>
    private static string? TakeOption(List<string> args, string name)
    {
        // IndexOf finds only the first occurrence; a repeated option leaves its later copies in
        // the list.
        var index = args.IndexOf(name);
        // Returns null when the name is absent or is the last token with nothing after it. In the
        // second case the bare name stays in the list untouched.
        if (index < 0 || index + 1 >= args.Count)
        {
            return null;
        }

        // The next token is taken as the value without checking whether it is itself an option.
        var value = args[index + 1];
        // Removes the name and its value together. For ["junk", "--çıktı", "a.html", "privacy"]
        // and "--çıktı", this returns "a.html" and leaves ["junk", "privacy"].
        args.RemoveRange(index, 2);
        return value;
    }

    /// <summary>
    /// Donanım ve yazılım dökümü: yalnızca sistem bilgisi modülü
    /// kullanılır. --json verilirse döküm JSON olarak yazılır.
    /// </summary>
    private static async Task<int> SystemInfoAsync(IPlatform platform, List<string> args, CancellationToken ct)
    {
        // Uses the first SystemInfoModule among the platform's modules; the inventory comes only
        // from that module.
        var module = platform.Modules.OfType<SystemInfoModule>().FirstOrDefault();
        // Platforms whose module list has no SystemInfoModule get a message on standard error and
        // exit code 1.
        if (module is null)
        {
            Console.Error.WriteLine(L.T("Bu platformda sistem bilgisi yok."));
            return 1;
        }

        // List.Remove deletes the first "--json" and reports whether it was present. Any other
        // leftover arguments are ignored by this command.
        var json = args.Remove("--json");
        // The inventory is read once, before choosing the output form, so JSON and text show the
        // same data. The token lets Ctrl+C or the caller cancel the read.
        var inventory = await module.ReadAsync(ct);
        if (json)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            // Without this converter, enum properties would serialize as their numeric values;
            // with it they appear by name.
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            // Printed as one string on standard output, so redirecting to a file yields a single
            // JSON document.
            Console.WriteLine(JsonSerializer.Serialize(inventory, options));
        }
        else
        {
            // Trends is accessed with ?., so when the service is null, trends is null and is
            // passed on as such.
            var trends = platform.Services.Trends?.History();
            // The text report gets the inventory and the trend history; its second argument is
            // passed as null here.
            Console.Write(HardwareReport.ToText(inventory, null, trends));
        }

        // Both output paths end with exit code 0 once the read and write complete.
        return 0;
    }

    private static int Modules(IPlatform platform)
    {
        // Header with three columns left-aligned to 12 characters and the name last. Values longer
        // than 12 characters are not cut and push the following columns to the right.
        Console.WriteLine($"{L.T("Kimlik"),-12} {L.C("modül listesi", "Bölüm"),-12} {L.T("Hızlı bakım"),-12} {L.T("Ad")}");
        // Rows follow the order of platform.Modules, one per module.
        foreach (var module in platform.Modules)
        {
            // The quick-care column shows whether the module belongs to the set that "tara" scans
            // when no module is named.
            var quick = module.IncludedInQuickCare ? L.T("evet") : L.T("hayır");
            Console.WriteLine($"{module.Id,-12} {module.Category.DisplayName(),-12} {quick,-12} {module.Name} — {module.Description}");
        }

        return 0;
    }

    /// <summary>
    /// "Bunu açıkla": arayüzlerdeki aynı açıklama, komut satırında.
    /// İlk bağımsız değişken modülü, kalanlar bulgu kimliğini verir;
    /// kimlik verilmezse modülün tüm açıklamaları listelenir.
    /// Tarama yapmaz, hiçbir yere bağlanmaz.
    /// </summary>
    private static int Explain(IPlatform platform, List<string> args)
    {
        // With no module given, prints usage and the catalog's module ids in ordinal order to
        // standard error, and exits with 2 to mark a usage error.
        if (args.Count == 0)
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli acikla <modül> [<bulgu-kimliği>]"));
            // Ordinal ordering sorts by character code, so the listing is the same under any
            // culture.
            Console.Error.WriteLine(L.T($"Açıklaması olan modüller: {string.Join(", ", ExplanationCatalog.Modules.Order(StringComparer.Ordinal))}"));
            return 2;
        }

        // Only the first argument names the module; everything after it forms the finding id.
        var moduleId = args[0];
        // Platform modules are matched ignoring case, so "JUNK" finds a module whose Id is "junk".
        var module = platform.Modules.FirstOrDefault(
            m => string.Equals(m.Id, moduleId, StringComparison.OrdinalIgnoreCase));
        // Catalog entries are fetched by the id exactly as typed, independent of whether this
        // platform has the module.
        var entries = ExplanationCatalog.ForModule(moduleId);
        // Fails with exit code 1 only when the id is neither a module on this platform nor a
        // module with catalog entries. A module that exists only on another operating system can
        // still be explained from the catalog.
        if (module is null && entries.Count == 0)
        {
            Console.Error.WriteLine(L.T($"Modül bulunamadı: {moduleId} (vallevan-cli modüller)"));
            return 1;
        }

        var explained = module is not null
            ? ExplainModule.From(module)
            : new ExplainModule(moduleId, moduleId, L.T("Bu modül bu işletim sisteminde yok."), null);

        // Remaining arguments are joined with single spaces, so "acikla junk a b" looks up the
        // finding id "a b" without quoting.
        var findingId = args.Count > 1 ? string.Join(' ', args.Skip(1)) : null;
        if (findingId is not null)
        {
            // The lookup uses explained.Id, the platform's spelling when the module exists, rather
            // than the raw argument.
            var match = ExplanationCatalog.FindById(explained.Id, findingId);
            // The property pattern matches any non-null result and binds it, so a missing entry
            // falls through to the generic text below.
            if (match is { } explanation)
            {
                // The catalog key is printed in brackets before the explanation, so the user sees
                // which key matched the id they typed.
                Console.WriteLine($"[{explanation.Key.Raw}]");
                Console.Write(new Explanation(explanation.Entry.What, explanation.Entry.Why, explanation.Entry.Action, explanation.Key.Raw)
                    .ToText("  "));
                return 0;
            }

            // An unknown finding id is not an error: a note is printed, then a generic explanation
            // follows, and the exit code stays 0.
            Console.WriteLine(L.T($"\"{findingId}\" için katalogda yazılmış bir açıklama yok; genel açıklama:"));
            // A synthetic finding is built for the generic text: id and title are both the typed
            // id, the group is empty, and it is marked as not fixable.
            var finding = new Finding { Id = findingId, ModuleId = explained.Id, Group = "", Title = findingId, CanFix = false };
            Console.Write(ExplanationCatalog.Generic(explained, finding).ToText("  "));
            return 0;
        }

        // Aynı metne düşen kimlikler yan yana
        // gösterilir; açıklama türü kadar bölüm basılır.
        var blocks = entries.GroupBy(entry => entry.Entry).ToList();
        // The count in the heading is the number of distinct explanation blocks, not the number of
        // ids. Three ids sharing one text count as one. A module missing here gets a heading that
        // says so.
        var heading = module is not null ? L.T($"{explained.Name} ({explained.Id}) — {blocks.Count} açıklama") : L.T($"{explained.Id} (bu işletim sisteminde yok) — {blocks.Count} açıklama");
        Console.WriteLine(heading);
        // Catalog entries can only be empty here when the module exists on this platform, since
        // the case with neither was rejected above. In that case the heading shows 0 and the loop
        // below prints nothing.
        if (entries.Count == 0)
        {
            Console.WriteLine(L.T("Bu modül için katalogda yazılmış bir açıklama yok; arayüz genel açıklama gösterir."));
        }

        // Each block starts with a blank line, then lists every id in that group before the shared
        // text.
        foreach (var block in blocks)
        {
            Console.WriteLine();
            // All raw keys of the group are joined with ", " inside one pair of brackets, such as
            // "[a, b]".
            Console.WriteLine($"[{string.Join(", ", block.Select(entry => entry.Key.Raw))}]");
            var explanation = block.Key;
            // The Explanation is built from the shared entry's What, Why and Action. The raw key
            // of the group's first id is passed on, and the text is indented by two spaces.
            Console.Write(new Explanation(explanation.What, explanation.Why, explanation.Action, block.First().Key.Raw).ToText("  "));
        }

        // Listing a module's explanations always ends with 0, even when the catalog had nothing
        // for it.
        return 0;
    }
}
