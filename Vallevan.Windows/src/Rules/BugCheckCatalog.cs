/*
 * Maps a Windows stop code to a fixed name, a plain-language description and a BugCheckArea, and
 * then uses that area to pick follow-up advice and a likely component instead of naming one
 * culprit. Describe is the entry point: it looks the code up in the static table and falls back to
 * a generic entry when the code is not listed. The Area on the returned BugCheckInfo is what
 * callers pass to AdviceFor and ComponentFor. Format renders any code as "0x" plus eight uppercase
 * hex digits using the invariant culture, so 0xEA becomes 0x000000EA. Count reports the table
 * size, which is 42 entries.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Translates a Windows stop (bug check) code into plain language. Instead of steering the user towards
/// a certain culprit, Vallevan reports the code and points to updating the relevant driver family and
/// testing memory.
/// </summary>
public static class BugCheckCatalog
{
    /// <summary>
    /// Built once when the class is first used and never changed afterwards, so lookups share it
    /// without copying. The key is the bare stop code only, and parameters are not part of the
    /// lookup. The initializer uses indexer assignment, so a repeated key would silently keep the
    /// last entry rather than throw. Descriptions are stored as returned by L.N and only passed
    /// through L.T in Describe. Every entry uses a concrete area: Manual appears only for 0xE2, and
    /// Unknown never appears here. Adding a new area means also adding an arm to AdviceFor and
    /// ComponentFor, or it will get their default texts.
    /// </summary>
    private static readonly Dictionary<uint, (string Name, string Description, BugCheckArea Area)> Codes = new()
    {
        [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", L.N("Bir sürücü ya da çekirdek bileşeni, o anki öncelik düzeyinde erişmemesi gereken bir belleğe erişmeye çalıştı. Çoğu zaman hatalı ya da eski bir sürücüdür, bazen bozuk RAM."), BugCheckArea.Driver),
        [0x19] = ("BAD_POOL_HEADER", L.N("Çekirdeğin bellek havuzundaki bir yapı bozulmuş. Genellikle bir sürücü belleği yanlış kullanmıştır; bozuk RAM de neden olabilir."), BugCheckArea.Driver),
        [0x1A] = ("MEMORY_MANAGEMENT", L.N("Windows'un bellek yönetiminde ciddi bir tutarsızlık bulundu. En sık nedeni bozuk ya da uyumsuz RAM'dir; sürücü hataları da yol açabilir."), BugCheckArea.Memory),
        [0x1E] = ("KMODE_EXCEPTION_NOT_HANDLED", L.N("Çekirdek düzeyinde çalışan bir program (çoğunlukla bir sürücü) yakalanmayan bir hata üretti."), BugCheckArea.Driver),
        [0x24] = ("NTFS_FILE_SYSTEM", L.N("NTFS dosya sistemi sürücüsünde sorun çıktı: diskte bozuk kesimler ya da dosya sistemi hatası olabilir."), BugCheckArea.Storage),
        [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", L.N("Bir sistem çağrısı sırasında çekirdekte hata oluştu. Çoğu zaman bir sürücü (sık olarak ekran kartı ya da güvenlik yazılımı) yol açar."), BugCheckArea.Driver),
        [0x4E] = ("PFN_LIST_CORRUPT", L.N("Windows'un fiziksel bellek sayfası listesi bozulmuş. Genellikle bir sürücü ya da bozuk RAM'dir."), BugCheckArea.Memory),
        [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", L.N("Geçersiz bir bellek adresine erişildi. Bozuk RAM, hatalı sürücü ya da güvenlik yazılımı olabilir; disk hataları da yol açabilir."), BugCheckArea.Memory),
        [0x7A] = ("KERNEL_DATA_INPAGE_ERROR", L.N("Çekirdeğin ihtiyaç duyduğu veri diskteki sayfa dosyasından okunamadı. Disk, kablo, depolama sürücüsü ya da RAM sorunu olabilir."), BugCheckArea.Storage),
        [0x7B] = ("INACCESSIBLE_BOOT_DEVICE", L.N("Windows açılırken sistem diskine erişemedi. Depolama sürücüsü, BIOS'taki disk kipi (AHCI/RAID) ya da disk sorunu olabilir."), BugCheckArea.Storage),
        [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", L.N("Bir sistem iş parçacığı yakalanmayan bir hata üretti; çoğunlukla bir sürücüdür."), BugCheckArea.Driver),
        [0x7F] = ("UNEXPECTED_KERNEL_MODE_TRAP", L.N("İşlemci çekirdekte beklenmedik bir hata bildirdi. Donanım (RAM, aşırı ısınma, hız aşırtma) ya da sürücü olabilir."), BugCheckArea.Hardware),
        [0x80] = ("NMI_HARDWARE_FAILURE", L.N("Donanım, düzeltilemeyen bir hata bildirdi (maskelenemeyen kesme). Genellikle RAM ya da anakart sorunudur."), BugCheckArea.Hardware),
        [0x9C] = ("MACHINE_CHECK_EXCEPTION", L.N("İşlemci düzeltilemeyen bir donanım hatası bildirdi. Aşırı ısınma, hız aşırtma, güç kaynağı ya da işlemci sorunu olabilir."), BugCheckArea.Hardware),
        [0x9F] = ("DRIVER_POWER_STATE_FAILURE", L.N("Bilgisayar uykuya geçerken ya da uyanırken bir sürücü zamanında yanıt vermedi. Çoğunlukla ağ, Wi-Fi, ekran kartı ya da USB sürücüsüdür."), BugCheckArea.Power),
        [0xA0] = ("INTERNAL_POWER_ERROR", L.N("Güç yönetiminde ciddi bir hata oluştu (uyku / hazırda bekletme sırasında)."), BugCheckArea.Power),
        [0xBE] = ("ATTEMPTED_WRITE_TO_READONLY_MEMORY", L.N("Bir sürücü salt okunur bir belleğe yazmaya çalıştı."), BugCheckArea.Driver),
        [0xC2] = ("BAD_POOL_CALLER", L.N("Bir sürücü çekirdek belleğini hatalı biçimde istedi ya da serbest bıraktı."), BugCheckArea.Driver),
        [0xC4] = ("DRIVER_VERIFIER_DETECTED_VIOLATION", L.N("Sürücü Doğrulayıcı (verifier) bir sürücünün kurala aykırı davrandığını yakaladı. Doğrulayıcıyı siz açmadıysanız 'verifier /reset' ile kapatın."), BugCheckArea.Driver),
        [0xC5] = ("DRIVER_CORRUPTED_EXPOOL", L.N("Bir sürücü çekirdeğin bellek havuzunu bozdu."), BugCheckArea.Driver),
        [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", L.N("Bir sürücü, o anki öncelik düzeyinde erişmemesi gereken bir belleğe erişti. Çoğunlukla ağ, Wi-Fi, ses ya da USB sürücüsüdür."), BugCheckArea.Driver),
        [0xE2] = ("MANUALLY_INITIATED_CRASH", L.N("Çökme bilerek tetiklendi (klavye kısayolu ya da hata ayıklayıcı). Bir sorun işareti değildir."), BugCheckArea.Manual),
        [0xEA] = ("THREAD_STUCK_IN_DEVICE_DRIVER", L.N("Bir aygıt sürücüsü (çoğunlukla ekran kartı) sonsuz döngüde takıldı."), BugCheckArea.Graphics),
        [0xED] = ("UNMOUNTABLE_BOOT_VOLUME", L.N("Sistem birimi açılışta bağlanamadı: dosya sistemi hatası ya da disk sorunu olabilir."), BugCheckArea.Storage),
        [0xEF] = ("CRITICAL_PROCESS_DIED", L.N("Windows'un çalışması için gerekli bir süreç beklenmedik biçimde kapandı. Bozuk sistem dosyaları, disk hatası ya da güvenlik yazılımı olabilir."), BugCheckArea.System),
        [0xF4] = ("CRITICAL_OBJECT_TERMINATION", L.N("Windows'un çalışması için gerekli bir süreç ya da iş parçacığı sonlandı. Çoğunlukla disk ya da depolama sorunudur."), BugCheckArea.Storage),
        [0xF7] = ("DRIVER_OVERRAN_STACK_BUFFER", L.N("Bir sürücü yığın arabelleğini taşırdı."), BugCheckArea.Driver),
        [0xFC] = ("ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", L.N("Bir sürücü çalıştırılamaz olarak işaretli bir belleği çalıştırmaya çalıştı."), BugCheckArea.Driver),
        [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", L.N("İşlemci çekirdeklerinden biri beklenen sürede yanıt vermedi. Hız aşırtma, aşırı ısınma, BIOS ya da işlemci sorunu olabilir."), BugCheckArea.Hardware),
        [0x109] = ("CRITICAL_STRUCTURE_CORRUPTION", L.N("Çekirdeğin korunan bir yapısı değiştirilmiş. Hatalı bir sürücü, bozuk RAM ya da çekirdeğe müdahale eden bir yazılım olabilir."), BugCheckArea.Driver),
        [0x113] = ("VIDEO_DXGKRNL_FATAL_ERROR", L.N("Windows'un ekran kartı çekirdeği (DirectX) kurtarılamayan bir hata buldu."), BugCheckArea.Graphics),
        [0x116] = ("VIDEO_TDR_FAILURE", L.N("Ekran kartı yanıt vermeyi bıraktı ve sürücüsü yeniden başlatılamadı."), BugCheckArea.Graphics),
        [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", L.N("Ekran kartı sürücüsü zamanında yanıt vermedi."), BugCheckArea.Graphics),
        [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", L.N("Ekran kartı zamanlayıcısı ciddi bir tutarsızlık buldu."), BugCheckArea.Graphics),
        [0x124] = ("WHEA_UNCORRECTABLE_ERROR", L.N("Donanım düzeltilemeyen bir hata bildirdi (işlemci, RAM, anakart ya da PCIe aygıtı). Aşırı ısınma, hız aşırtma ya da yetersiz güç sık nedenlerdir."), BugCheckArea.Hardware),
        [0x12B] = ("FAULTY_HARDWARE_CORRUPTED_PAGE", L.N("Bellekte donanım kaynaklı bir bozulma bulundu; genellikle arızalı RAM'dir."), BugCheckArea.Memory),
        [0x133] = ("DPC_WATCHDOG_VIOLATION", L.N("Bir sürücü işlemciyi çok uzun süre meşgul etti. Çoğunlukla depolama (SSD / SATA), ekran kartı ya da ağ sürücüsüdür; SSD aygıt yazılımı da neden olabilir."), BugCheckArea.Driver),
        [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", L.N("Çekirdek, bir veri yapısının bozulduğunu fark etti. Çoğunlukla bir sürücü, bazen bozuk RAM."), BugCheckArea.Driver),
        [0x13A] = ("KERNEL_MODE_HEAP_CORRUPTION", L.N("Çekirdeğin bellek yığını bozuldu; çoğunlukla bir sürücü."), BugCheckArea.Driver),
        [0x144] = ("BUGCODE_USB3_DRIVER", L.N("USB 3 denetleyicisi ya da sürücüsü ciddi bir hata verdi."), BugCheckArea.Usb),
        [0x154] = ("UNEXPECTED_STORE_EXCEPTION", L.N("Windows'un bellek sıkıştırma deposunda beklenmedik bir hata oluştu. Disk (özellikle SSD), RAM ya da güvenlik yazılımı olabilir."), BugCheckArea.Storage),
        [0x19C] = ("WIN32K_POWER_WATCHDOG_TIMEOUT", L.N("Ekran açılırken ya da kapanırken bir bileşen zamanında yanıt vermedi (çoğunlukla ekran kartı sürücüsü)."), BugCheckArea.Graphics),
    };

    /// <summary>Describes a bug check code. Unknown codes are reported as-is so the number stays useful.</summary>
    public static BugCheckInfo Describe(uint code)
    {
        // The match is exact on the full 32-bit value, so a value such as 0x1000007E does not hit
        // the 0x7E entry and takes the fallback branch below.
        if (!Codes.TryGetValue(code, out var entry))
        {
            // The original code is kept so Format can still show it, and Name is null because the
            // table has no entry for it. The area is Unknown, which no table entry uses. For
            // example, Describe(0x999) yields a null name, and it leads AdviceFor to its default
            // arm and ComponentFor to null. This text is given straight to L.T rather than through
            // L.N like the table descriptions.
            return new BugCheckInfo(code, null, L.T("Bu hata kodu Vallevan'ın kataloğunda yok. Kod ve parametreler Microsoft'un hata denetimi başvurusunda aranabilir."), BugCheckArea.Unknown);
        }

        // The stored description is run through L.T on every call, not when the table is built,
        // while the name is returned unchanged. For example, Describe(0xEA) returns
        // "THREAD_STUCK_IN_DEVICE_DRIVER" with area Graphics, for which AdviceFor gives the
        // graphics-driver advice and ComponentFor the graphics-driver component. Describe(0xE2)
        // returns area Manual, for which AdviceFor says nothing needs doing and ComponentFor
        // returns null, because Manual has no arm there.
        return new BugCheckInfo(code, entry.Name, L.T(entry.Description), entry.Area);
    }

    /// <summary>Number of codes with a plain language description.</summary>
    public static int Count => Codes.Count;

    /// <summary>Formats a code the way Windows shows it, e.g. 0x000000EA.</summary>
    public static string Format(uint code) => "0x" + code.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// What to try for a stop code in a given area: which driver family to update and what to test, rather than
    /// pointing at a culprit.
    /// </summary>
    public static string AdviceFor(BugCheckArea area) => area switch
    {
        BugCheckArea.Driver => L.T("Ekran kartı, yonga seti, ağ / Wi-Fi ve ses sürücülerini üreticinin sitesinden ya da Windows Update'in isteğe bağlı güncellemelerinden güncelleyin; sorun yeni kurulan bir program ya da sürücüden sonra başladıysa onu kaldırın. Tekrarlarsa Windows Bellek Tanılama'yı (mdsched) çalıştırın."),
        BugCheckArea.Memory => L.T("Windows Bellek Tanılama'yı (mdsched) çalıştırın; hata bulursa RAM modüllerini tek tek deneyin. XMP / hız aşırtma açıksa kapatıp deneyin; sürücüleri de güncelleyin."),
        BugCheckArea.Storage => L.T("Önemli dosyalarınızı yedekleyin; Sistem Sağlığı'nda disk durumuna bakın, 'chkdsk C: /scan' ile dosya sistemini denetleyin, SSD'nin aygıt yazılımını ve depolama (SATA / NVMe) sürücüsünü güncelleyin."),
        BugCheckArea.Graphics => L.T("Ekran kartı sürücüsünü üreticinin (NVIDIA, AMD, Intel) sitesinden güncelleyin; olmazsa bir önceki sürüme dönün. Hız aşırtma ve aşırı ısınmayı da denetleyin."),
        BugCheckArea.Hardware => L.T("Hız aşırtma (XMP dâhil) varsa kapatın, sıcaklıklara bakın (fanlar, toz), BIOS / UEFI'yi ve yonga seti sürücüsünü güncelleyin; Windows Bellek Tanılama'yı (mdsched) çalıştırın. Sürerse donanım servisine danışın."),
        BugCheckArea.Power => L.T("Ağ / Wi-Fi, ekran kartı ve USB sürücülerini güncelleyin; sorun uykudan uyanırken oluyorsa Aygıt Yöneticisi'nde ilgili aygıtın 'Güç tasarrufu için kapatılmasına izin ver' seçeneğini kaldırmayı deneyin."),
        BugCheckArea.System => L.T("Onarım Araçları'ndan 'sfc /scannow' ve 'DISM /RestoreHealth' çalıştırın, disk durumuna bakın; yakın zamanda kurulan güvenlik ya da sistem yazılımı varsa onu kaldırmayı deneyin."),
        BugCheckArea.Usb => L.T("Yonga seti ve USB denetleyicisi sürücülerini güncelleyin; çökme belirli bir USB aygıtı takılıyken oluyorsa onu başka bir bağlantı noktasında ya da çıkarılmış olarak deneyin."),
        BugCheckArea.Manual => L.T("Yapılacak bir şey yok; bu çökme bilerek tetiklendi."),
        _ => L.T("Sürücüleri (özellikle ekran kartı, yonga seti, ağ) güncelleyin, Windows Bellek Tanılama'yı (mdsched) çalıştırın; tekrarlarsa döküm dosyasını bir uzmana ya da üreticinin destek ekibine gösterin."),
    };

    /// <summary>
    /// Which part of the computer is usually the cause for this area of bug checks (hardware or a driver), or
    /// <c>null</c> when it does not say.
    /// </summary>
    public static string? ComponentFor(BugCheckArea area) => area switch
    {
        BugCheckArea.Memory => L.T("bellek (RAM)"),
        BugCheckArea.Storage => L.T("disk ya da depolama sürücüsü"),
        BugCheckArea.Graphics => L.T("ekran kartı sürücüsü"),
        BugCheckArea.Hardware => L.T("donanım (işlemci, RAM, anakart; ısı ya da hız aşırtma)"),
        BugCheckArea.Power => L.T("uyku / uyanmada yanıt vermeyen bir sürücü (çoğunlukla ağ, ekran kartı ya da USB)"),
        BugCheckArea.Usb => L.T("USB denetleyicisi ya da USB sürücüsü"),
        BugCheckArea.Driver => L.T("bir aygıt sürücüsü"),
        BugCheckArea.System => L.T("kritik bir Windows süreci ya da sistem dosyaları"),
        _ => null,
    };
}
