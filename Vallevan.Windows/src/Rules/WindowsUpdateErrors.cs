using System.Globalization;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Turns the hex result codes the update history (and the Windows Update API) reports into something a person can act
/// on.
/// </summary>
public static class WindowsUpdateErrors
{
    /// <summary>An HRESULT as the standard 0x########.</summary>
    public static string Hex(int hresult)
        => "0x" + unchecked((uint)hresult).ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>What a known Windows Update code means and what to do, or null when the code is not one of the known ones.</summary>
    public static string? Known(int hresult)
        => unchecked((uint)hresult) switch
        {
            0x80070422 => L.T("Windows Update servisi devre dışı. Güvenlik Denetimi sayfasından ya da Hizmetler'den yeniden açın."),
            0x80072EE7 or 0x8024402C => L.T("Windows Update sunucusunun adı çözülemedi; internet bağlantısını ve DNS'i denetleyin."),
            0x80072EE2 => L.T("Windows Update sunucusu zamanında yanıt vermedi; biraz sonra yeniden deneyin."),
            0x80072EFD or 0x80072EFE or 0x80240438 => L.T("Windows Update sunucusuna ulaşılamadı; internet bağlantısını, vekil sunucuyu ve güvenlik duvarını denetleyin."),
            0x80072F8F => L.T("Güvenli bağlantı kurulamadı; bilgisayarın tarih ve saatini denetleyin."),
            0x8024002E => L.T("Windows Update bu bilgisayarda yönetici ilkesiyle kapatılmış (ya da yalnızca kurum sunucusuna izin veriliyor)."),
            0x80240016 => L.T("Windows Update şu anda başka bir kurulum yapıyor; bitince yeniden deneyin."),
            0x8024001E => L.T("Windows Update servisi kapanıyor; biraz sonra yeniden deneyin."),
            0x80070005 or 0x80240044 => L.T("Erişim reddedildi: sürücü kurmak için Vallevan yönetici olarak çalışmalı."),
            0x80240032 => L.T("Windows Update arama ölçütünü kabul etmedi (Vallevan'ın hatası; lütfen bildirin)."),
            0x80240017 => L.T("Bu güncelleme artık bu bilgisayar için geçerli değil."),
            0x80240020 => L.T("Oturum açmış bir kullanıcı yokken kurulum yapılamadı."),
            0x80246008 => L.T("Arka Plan Akıllı Aktarım Hizmeti'ne (BITS) bağlanılamadı; hizmetin açık olduğunu denetleyin."),
            0x80246007 => L.T("Güncelleme indirilemedi."),
            0x80070643 or 0x8024200B => L.T("Sürücü kurucusu başarısız oldu."),
            0x80242006 => L.T("Güncellemenin bilgileri bozuk; Windows Update yeniden indirmeli."),
            0x80244019 => L.T("Güncelleme dosyası sunucuda bulunamadı."),
            0x80244022 => L.T("Windows Update sunucusu şu anda hizmet vermiyor; daha sonra yeniden deneyin."),
            0x8024000B => L.T("İşlem iptal edildi."),
            _ => null,
        };

    /// <summary>
    /// The known meaning followed by the code in parentheses for a known code; the WU agent's own message with the
    /// code for an unknown one; the code alone when there is no message either.
    /// </summary>
    public static string Describe(int? hresult, string? message = null)
    {
        // Zero (S_OK) is treated like a missing code, so a success code is never shown as an
        // error. Only the message is used then.
        if (hresult is { } code && code != 0)
        {
            var known = Known(code);
            if (known is not null)
            {
                return known + " (" + Hex(code) + ")";
            }

            // An unknown code keeps the agent's own wording and appends the hex, so the code can
            // still be looked up. For example, "Some text" with -2145124329 gives "Some text
            // (0x80240017)".
            return string.IsNullOrWhiteSpace(message) ? L.T($"Windows Update hatası {Hex(code)}.") : message.Trim() + " (" + Hex(code) + ")";
        }

        // With no code and a blank message, a fixed "no reason reported" text is returned instead
        // of an empty string.
        return string.IsNullOrWhiteSpace(message) ? L.T("Windows Update bir neden bildirmedi.") : message.Trim();
    }

    /// <summary>What the Windows Update API calls an update result code.</summary>
    public static string ResultName(int? code) => code switch
    {
        0 => L.T("başlamadı"),          // Not started
        1 => L.T("sürüyor"),            // In progress
        2 => L.T("başarılı"),            // Succeeded
        3 => L.T("hatalarla başarılı"),  // Succeeded with errors
        4 => L.T("başarısız"),            // Failed
        5 => L.T("iptal edildi"),        // Aborted
        null => L.T("bilinmiyor"),       // unknown
        var other => other.Value.ToString(CultureInfo.InvariantCulture),
    };
}
