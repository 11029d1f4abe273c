/*
 * Turns fwupd's JSON host security report into an HsiReport and then into a single security check
 * row. Parse reads the document, builds one HsiAttribute for each entry that has an id, and takes
 * the level from fwupd's HostSecurityId or, failing that, from CalculateLevel. Check takes that
 * report and uses PlainName and Suggestion to build the title, findings and manual steps. The
 * PlainNames table is read-only shared state. Parse returns null on unusable input, and Check
 * passes null through, so the two can be chained.
 */
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Donanım güvenlik düzeyi — fwupd'nin HSI (Host Security ID) raporunun yorumu. Ölçütler
/// <see cref="Parse"/> ile ayrıştırılır. Düzey fwupd'nin bildirdiği kimlikten alınır, yoksa
/// ölçütlerden hesaplanır. <see cref="Check"/> sonucu bir güvenlik denetimi satırına çevirir.
/// </summary>
public static partial class FirmwareSecurity
{
    /// <summary>
    /// Captures the single digit after the first "HSI:" in the text; for example, "HSI:3!" yields
    /// 3.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"HSI:(\d)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HsiIdRegex();

    /// <summary>fwupd HSI ölçeği (fwupd 2.x): 0 donanımsal temel… 5 tam kilitli + çalışma zamanı doğrulaması.</summary>
    public const int MaxLevel = 5;

    /// <summary>
    /// fwupd ölçüt kimliğinden okunaklı ada eşleme. Adlar çeviri kataloğundan gelir; eşlenmemiş
    /// bir kimlik fwupd'nin verdiği ada düşer.
    /// </summary>
    private static readonly Dictionary<string, string> PlainNames = new(StringComparer.Ordinal)
    {
        ["org.fwupd.hsi.Uefi.SecureBoot"] = N("UEFI Güvenli Önyükleme (Secure Boot)"),
        ["org.fwupd.hsi.Uefi.Pk"] = N("UEFI platform anahtarı (test anahtarı olmamalı)"),
        ["org.fwupd.hsi.Uefi.Db"] = N("UEFI imza veritabanı güncel"),
        ["org.fwupd.hsi.Uefi.BootserviceVars"] = N("UEFI önyükleme değişkenleri korumalı"),
        ["org.fwupd.hsi.Tpm.Version20"] = N("TPM 2.0 güvenlik yongası"),
        ["org.fwupd.hsi.Tpm.ReconstructionPcr0"] = N("TPM ölçümleri tutarlı (PCR0)"),
        ["org.fwupd.hsi.Tpm.EmptyPcr"] = N("TPM ölçüm kayıtları dolu (boş PCR yok)"),
        ["org.fwupd.hsi.Spi.Bioswe"] = N("BIOS yazma koruması"),
        ["org.fwupd.hsi.Spi.Ble"] = N("BIOS kilidi (BLE)"),
        ["org.fwupd.hsi.Spi.SmmBwp"] = N("BIOS yazma koruması (SMM)"),
        ["org.fwupd.hsi.Spi.Descriptor"] = N("SPI flaş tanımlayıcısı kilitli"),
        ["org.fwupd.hsi.IntelBootguard.Enabled"] = N("Intel BootGuard açık"),
        ["org.fwupd.hsi.IntelBootguard.Verified"] = N("Intel BootGuard doğrulamalı önyükleme"),
        ["org.fwupd.hsi.IntelBootguard.Acm"] = N("Intel BootGuard ACM koruması"),
        ["org.fwupd.hsi.IntelBootguard.Policy"] = N("Intel BootGuard hata politikası"),
        ["org.fwupd.hsi.IntelBootguard.Otp"] = N("Intel BootGuard OTP kilidi"),
        ["org.fwupd.hsi.Mei.ManufacturingMode"] = N("Intel ME üretim kipi kapalı"),
        ["org.fwupd.hsi.Mei.OverrideStrap"] = N("Intel ME geçersiz kılma anahtarı kapalı"),
        ["org.fwupd.hsi.Mei.Version"] = N("Intel ME sürümünde bilinen açık yok"),
        ["org.fwupd.hsi.Iommu"] = N("IOMMU (doğrudan bellek erişimi saldırılarına karşı)"),
        ["org.fwupd.hsi.PrebootDma"] = N("Önyükleme öncesi DMA koruması"),
        ["org.fwupd.hsi.Kernel.Lockdown"] = N("Çekirdek kilitleme (lockdown)"),
        ["org.fwupd.hsi.Kernel.Tainted"] = N("Çekirdek bütünlüğü (imzasız modül yok)"),
        ["org.fwupd.hsi.Kernel.Swap"] = N("Takas alanı şifreli"),
        ["org.fwupd.hsi.IntelCet.Enabled"] = N("Intel CET (kontrol akışı koruması) açık"),
        ["org.fwupd.hsi.IntelCet.Active"] = N("Intel CET kullanımda"),
        ["org.fwupd.hsi.IntelSmap"] = N("SMAP (çekirdeğin kullanıcı belleğine erişim koruması)"),
        ["org.fwupd.hsi.EncryptedRam"] = N("Bellek şifreleme"),
        ["org.fwupd.hsi.SuspendToRam"] = N("Bellekte askıya alma (S3) kapalı"),
        ["org.fwupd.hsi.SuspendToIdle"] = N("Modern uyku kipi (S0ix)"),
        ["org.fwupd.hsi.PlatformDebugEnabled"] = N("Donanım hata ayıklama kapalı"),
        ["org.fwupd.hsi.PlatformDebugLocked"] = N("Donanım hata ayıklama kilitli"),
        ["org.fwupd.hsi.IntelDci.Enabled"] = N("Intel DCI hata ayıklama kapalı"),
        ["org.fwupd.hsi.IntelDci.Locked"] = N("Intel DCI kilitli"),
        ["org.fwupd.hsi.PlatformFusing"] = N("Platform sigortaları atılmış (üretim modu)"),
        ["org.fwupd.hsi.Amd.RollbackProtection"] = N("AMD aygıt yazılımı geri alma koruması"),
        ["org.fwupd.hsi.Amd.SpiWriteProtection"] = N("AMD SPI yazma koruması"),
        ["org.fwupd.hsi.Amd.SpiReplayProtection"] = N("AMD SPI yeniden oynatma koruması"),
        ["org.fwupd.hsi.SupportedCpu"] = N("fwupd'nin desteklediği işlemci"),
        ["org.fwupd.hsi.Fwupd.Plugins"] = N("fwupd eklentileri eksiksiz"),
        ["org.fwupd.hsi.Fwupd.Attestation"] = N("Aygıt yazılımı doğrulaması"),
        ["org.fwupd.hsi.Fwupd.Updates"] = N("Aygıt yazılımı güncel"),
    };

    /// <summary>Ölçütün okunaklı adı; tabloda yoksa fwupd'nin verdiği ad.</summary>
    public static string PlainName(HsiAttribute a) =>
        PlainNames.TryGetValue(a.Id, out var name) ? T(name) : a.Name;

    /// <summary>
    /// Returns null for blank input, a non-object root, a missing attribute array or JSON that
    /// fails to parse. It returns a report carrying a message when fwupd put an Error object in the
    /// output.
    /// </summary>
    public static HsiReport? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // An error report has level 0, no attributes and no runtime issues, so Check takes its
            // error branch instead of listing findings.
            if (root.TryGetProperty("Error", out var error))
            {
                // Falls back to the localized "unknown error" text both when Message is absent and
                // when its string value is null.
                var message = error.TryGetProperty("Message", out var msg) ? msg.GetString() ?? T("bilinmeyen hata") : T("bilinmeyen hata");
                return new HsiReport(0, false, Array.Empty<HsiAttribute>(), message);
            }

            // A missing or non-array attribute list gives null rather than an empty report, so
            // Check emits no row at all.
            if (!root.TryGetProperty("SecurityAttributes", out var attrs) || attrs.ValueKind != JsonValueKind.Array) return null;

            var list = new List<HsiAttribute>();
            foreach (var el in attrs.EnumerateArray())
            {
                var id = Str(el, "AppstreamId");
                // Entries without a non-empty AppstreamId are skipped, because Str maps empty
                // strings to null.
                if (id is null) continue;
                // Non-string flag elements become null in GetString and are dropped by OfType, so
                // the list holds only strings.
                var flags = el.TryGetProperty("Flags", out var f) && f.ValueKind == JsonValueKind.Array
                    ? f.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList()
                    : new List<string>();
                // A missing or non-integer HsiLevel becomes 0, which Check labels as a runtime
                // attribute rather than an HSI level.
                var hsiLevel = el.TryGetProperty("HsiLevel", out var lv) && lv.TryGetInt32(out var n) ? n : 0;
                // The display name falls back from Title to Name to the id. Success and Obsoleted
                // come from the presence of the "success" and "obsoleted" flags.
                list.Add(new HsiAttribute(id, Str(el, "Title") ?? Str(el, "Name") ?? id, hsiLevel,
                    flags.Contains("success"), flags.Contains("obsoleted"), flags));
            }

            // fwupd'nin bildirdiği düzey varsa o kullanılır, yoksa ölçütlerden hesaplanır.
            int level;
            // fwupd's own id takes precedence; for example, "HSI:2" sets level 2 even if the
            // attributes alone would compute differently. Without a matching id the level is
            // computed from the parsed list.
            if (root.TryGetProperty("HostSecurityId", out var hid) && hid.GetString() is { } hisText
                && HsiIdRegex().Match(hisText) is { Success: true } m)
                level = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            else
                level = CalculateLevel(list);

            // The runtime flag is true when any attribute with RuntimeIssue set has not succeeded;
            // Check shows it as the "!" suffix.
            return new HsiReport(level, list.Any(x => x.RuntimeIssue && !x.Success), list);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value or an empty string, so callers can
    /// chain fallbacks with ??.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Düzey hesabı: bir seviyede karşılanmayan (eskimiş olmayan) bir ölçüt varsa düzey bir alttaki
    /// seviyedir; hiç yoksa başarılı ölçütü olan en yüksek seviyedir.
    /// </summary>
    public static int CalculateLevel(IReadOnlyList<HsiAttribute> attrs)
    {
        // An empty list, or one with only level-0 attributes, stays at 0, since the loop starts at
        // 1.
        var level = 0;
        // For example, with success at levels 1 and 2 and a failing non-obsoleted attribute at
        // level 3, this returns 2. A level with no attributes neither stops the loop nor raises
        // the result, so success at levels 1 and 5 alone gives 5.
        for (var l = 1; l <= MaxLevel; l++)
        {
            var inLevel = attrs.Where(a => a.Level == l).ToList();
            // Obsoleted failures are ignored here, so they never cap the level.
            if (inLevel.Any(a => !a.Success && !a.Obsoleted)) return l - 1;
            if (inLevel.Any(a => a.Success)) level = l;
        }
        return level;
    }

    /// <summary>
    /// Ölçüt bayraklarından eylem önerisi; fwupd'nin kendisinin düzeltebildiği durum önce gelir.
    /// </summary>
    public static string? Suggestion(HsiAttribute a)
    {
        // The first matching flag wins, so an attribute with both can-fix and a config flag only
        // gets the fwupdmgr command.
        if (a.Flags.Contains("can-fix"))
            return T($"fwupd düzeltebilir: 'fwupdmgr security-fix {a.Id}' (yeniden başlatma isteyebilir)");
        if (a.Flags.Contains("action-config-fw")) return T("BIOS/UEFI ayarlarından açılır");
        if (a.Flags.Contains("action-config-os")) return T("işletim sistemi ayarıyla açılır");
        if (a.Flags.Contains("action-contact-oem")) return T("üreticinin aygıt yazılımı güncellemesi gerekir");
        return null;
    }

    /// <summary>
    /// HSI raporunu bir güvenlik denetimi satırına çevirir: karşılanmayan ölçütler düz ad ve eylem
    /// önerisiyle bulgu olur, öneriler ayrıca elle yapılacak adımlar olarak verilir.
    /// </summary>
    public static SecurityCheck? Check(HsiReport? report)
    {
        // A null report, as Parse returns for unusable input, yields no check row.
        if (report is null) return null;
        var area = T("Sistem");

        if (report.Error is { } err)
        {
            // Error text mentioning "hypervisor" or "virtual", in any case, gets the
            // virtual-machine explanation instead of the raw message.
            var hint = err.Contains("hypervisor", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                ? T("Sanal makinede donanımın güvenlik ayarları görünmez; ana makinede ölçülür.")
                : T($"fwupd ölçemedi: {err}");
            return new SecurityCheck("hsi", area, T("Donanım güvenlik düzeyi (HSI) ölçülemedi"), hint, Severity.Info);
        }

        var failing = report.Failing;
        var findings = failing.Select(a =>
        {
            // Level-0 attributes are labelled as runtime, others as "HSI-n"; for example, "HSI-1:
            // BIOS write protection — opened from BIOS/UEFI settings".
            var label = a.Level == 0 ? T("çalışma zamanı") : $"HSI-{a.Level}";
            return Suggestion(a) is { } s ? $"{label}: {PlainName(a)} — {s}" : $"{label}: {PlainName(a)}";
        }).ToList();
        // Only failing attributes with a suggestion contribute a step. The steps are joined with
        // "; " and closed with a period, and ManualSteps stays null when there are none.
        var manualSteps = failing.Select(a => Suggestion(a) is { } s ? $"{PlainName(a)}: {s}" : null)
            .OfType<string>().ToList();

        var intro = T("fwupd'nin ana makine güvenlik kimliği 0–5 arası bir ölçektir (0 en düşük; ev bilgisayarlarının çoğu 1–3 arasındadır).") + " ";
        intro += failing.Count > 0
            ? T($"Karşılanmayan {failing.Count} ölçüt aşağıda; çoğu donanıma bağlıdır, bir kısmı BIOS/UEFI ayarıyla ya da üreticinin güncellemesiyle değişir.")
            : T("Denetlenen tüm ölçütler karşılanıyor.");
        // Adds a sentence explaining the "!" that the title gains when runtime issues were seen.
        if (report.RuntimeIssues) intro += " " + T("Çalışma zamanında da sorun görüldü (düzeyin yanındaki '!').");

        // The title shows the level with an optional "!", such as "HSI-2!". The severity stays
        // Info whether or not attributes fail.
        return new SecurityCheck("hsi", area, T($"Donanım güvenlik düzeyi: HSI-{report.Level}{(report.RuntimeIssues ? "!" : "")}"), intro,
            Severity.Info, null, false, null, findings)
        { ManualSteps = manualSteps.Count > 0 ? string.Join("; ", manualSteps) + "." : null };
    }
}
