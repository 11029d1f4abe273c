using System.Globalization;
using System.Runtime.InteropServices;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Hardware;

/// <summary>
/// Donanım bilgisini okunur hâle getiren yardımcılar.
///
/// Windows'un donanım sınıfları bazı alanları birer yer tutucuyla doldurur: bir değer
/// hiç girilmemişse "To Be Filled By O.E.M." veya "Default string" gibi bir metin ya da
/// "Unknown" gelebilir. Bu sınıf bunların hepsini ortak bir çizgiden geçirir: bilgi
/// bulunamadı ya da tanınamaz biçimde geldiyse <c>null</c> döner, çağıran da satırı
/// boş gösterip göstermemeyi kendi seçer.
/// </summary>
public static class HardwareText
{
    /// <summary>Üretici/model alanlarına yazılmış yer tutucular.</summary>
    private static readonly string[] Placeholders =
    [
        "to be filled by o.e.m.", "to be filled by oem", "default string", "system product name", "system manufacturer",
        "system version", "not specified", "not applicable", "none", "n/a", "unknown", "oem", "o.e.m.", "empty",
        "undefined", "base board product name", "base board manufacturer", "type1productconfigid", "0x0000", "0000",
        "123456789", "x.x",
    ];

    /// <summary>
    /// Ham bir değerin gösterilebilir hâli, ya da "gösterme" anlamında <c>null</c>:
    /// boşluk, NUL baytı veya bilinen bir yer tutucu olan değerlerin hepsi bu sayılır.
    /// </summary>
    public static string? Clean(string? value)
    {
        if (value is null) return null;
        // NUL baytı değere eklenen anlamsız bir parçadır; String.Trim() onu tutar,
        // bu yüzden önce boşluğa çevrilir.
        var text = value.Replace('\0', ' ').Trim();
        if (text.Length == 0) return null;
        return Placeholders.Contains(text.ToLowerInvariant()) ? null : text;
    }

    /// <summary>MHz değerini okunur açıklama (2300 → "2300 MHz", 3800 → "3.8 GHz").</summary>
    public static string Clock(double mhz) => mhz >= 1000
        ? (mhz / 1000).ToString("0.0#", Localization.L.Culture) + " GHz"
        : Math.Round(mhz).ToString("0", Localization.L.Culture) + " MHz";

    /// <summary>Ağ arayüzü bağlantı hızı bit/sn olarak gelir; Mbit/sn (veya Gbit/sn) gibi okuyalım.</summary>
    public static string LinkSpeed(long bitsPerSecond) => bitsPerSecond >= 1_000_000_000
        ? L.T($"{bitsPerSecond / 1_000_000_000.0:0.#} Gbit/sn")
        : L.T($"{bitsPerSecond / 1_000_000.0:0.#} Mbit/sn");

    /// <summary>CPUID satıcı kimliğini markaya çevirir ("GenuineIntel" → "Intel").</summary>
    public static string? CpuVendor(string? vendorId) => Clean(vendorId) switch
    {
        "GenuineIntel" => "Intel",
        "AuthenticAMD" => "AMD",
        "HygonGenuine" => "Hygon",
        "CentaurHauls" => "Centaur / VIA",
        var other => other,
    };

    /// <summary>
    /// Bir donanımın satıcıyla birlikte kısa yazılışı: sorgu tablosu "Advanced Micro
    /// Devices, Inc. [AMD/ATI]" gibi bir ad verir ve bu, kartı anlatmaz. Köşeli
    /// parantezin içindeki kısaltma (AMD, Intel/NVIDIA) varsa onu, yoksa "Corporation" ,
    /// "Inc." gibi sondaki şirket ekini soyup ortada kalanı alır.
    /// </summary>
    public static string? ShortVendor(string? vendor)
    {
        var text = Clean(vendor);
        if (text is null) return null;
        var open = text.IndexOf('[');
        var close = text.IndexOf(']');
        if (open >= 0 && close > open) return text[(open + 1)..close].Split('/')[0].Trim();

        if (text.StartsWith("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)) return "AMD";

        string[] suffixes = [" Semiconductor Co., Ltd.", " Technology Co., Ltd.", " Co., Ltd.", " Corporation",
            " Corp.", ", Inc.", " Inc."];
        foreach (var suffix in suffixes)
            if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return text[..^suffix.Length].Trim();
        return text;
    }

    /// <summary>
    /// SMBIOS şasi tipi kimliğini masaüstü/dizüstü/tablet/sunucu gibi kullanıcı dostu
    /// bir kaba oturtur. "Bilinmiyorsa gösterme" kuralı gereği tanınmayan bir kod
    /// <c>null</c> döner.
    /// </summary>
    public static string? ChassisName(int? code) => code switch
    {
        3 or 4 or 5 or 6 or 7 or 15 or 16 or 35 or 36 => L.T("Masaüstü"),
        8 or 9 or 10 or 14 => L.T("Dizüstü"),
        13 => L.T("Hepsi bir arada"),
        11 => L.T("El bilgisayarı"),
        30 or 31 or 32 => L.T("Tablet / dönüştürülebilir"),
        17 or 23 or 28 => L.T("Sunucu"),
        _ => null,
    };

    /// <summary>
    /// Üretici/model alanındaki değerden hangi sanallaştırma ortamında çalışıldığını
    /// çıkartır. Sadece <b>net</b> eşleşmeler; tanınmayan durumda <c>null</c> döner.
    /// </summary>
    public static string? VirtualMachineVendor(string? manufacturer, string? model)
    {
        var maker = manufacturer ?? "";
        var product = model ?? "";

        if (maker.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && product.Contains("Virtual Machine", StringComparison.OrdinalIgnoreCase)) return "Hyper-V";
        if (maker.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || product.Contains("VMware", StringComparison.OrdinalIgnoreCase)) return "VMware";
        if (maker.Contains("innotek", StringComparison.OrdinalIgnoreCase)
            || product.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)) return "VirtualBox";
        if (maker.Contains("QEMU", StringComparison.OrdinalIgnoreCase)
            || product.Contains("KVM", StringComparison.OrdinalIgnoreCase)) return "QEMU/KVM";
        if (maker.Contains("Xen", StringComparison.OrdinalIgnoreCase)
            || product.Contains("HVM domU", StringComparison.OrdinalIgnoreCase)) return "Xen";
        if (maker.Contains("Parallels", StringComparison.OrdinalIgnoreCase)) return "Parallels";
        return null;
    }

    /// <summary>.NET'in mimari adı okunur etikete çevrilir.</summary>
    public static string Architecture(Architecture architecture) => architecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => L.T("64 bit (x64)"),
        System.Runtime.InteropServices.Architecture.Arm64 => L.T("64 bit (ARM64)"),
        System.Runtime.InteropServices.Architecture.X86 => L.T("32 bit (x86)"),
        System.Runtime.InteropServices.Architecture.Arm => L.T("32 bit (ARM)"),
        _ => architecture.ToString(),
    };

    /// <summary>Tarih/saat damgasını oturum diline uygun biçimde ("31.03.2026" / "Mar 31, 2026") yazar.</summary>
    public static string Date(DateTimeOffset at) => at.ToLocalTime().ToString(DatePattern, Localization.L.Culture);

    private static string DatePattern => L.IsEnglish ? "MMM d, yyyy" : "dd.MM.yyyy";

    /// <summary>
    /// BIOS sürüm tarihini okunur hâle çevirir: değer "20240917000000.000000+000",
    /// "09/17/2024" ya da "20240917" gibi birden fazla biçimde gelebiliyor.
    /// Tanınmayan bir değer olduğu gibi geri döner; bilgi sessizce kaybolmaz.
    /// </summary>
    public static string? NormalizeDate(string? raw)
    {
        var text = Clean(raw);
        if (text is null) return null;
        string[] formats = ["MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.fffffffK"];
        // "2024-01-15T08:30:00Z" gibi uzun bir değerin ilk on karakteri "2024-01-15";
        // rakamla başlayan uzun değerlerde ilk sekiz karakter alınır. Olmazsa tam
        // değerin kendisi de denenir.
        var head = text.Length > 10 && text[4] == '-' ? text[..10]
            : text.Length >= 8 && text[..8].All(char.IsAsciiDigit) ? text[..8]
            : text;
        if (DateTime.TryParseExact(head, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            || DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return date.ToString(DatePattern, Localization.L.Culture);
        return text;
    }
}
