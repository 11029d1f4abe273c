/*
 * Turns a LinuxSecurityProbe snapshot into an ordered list of SecurityCheck findings, and decides
 * which fix IDs may be applied in bulk. Evaluate reads the probe's mostly nullable fields. For
 * most topics it adds either a problem finding carrying a FixId or ManualSteps, or an Info finding
 * confirming the good state, and for several topics a null value adds nothing at all.
 * Release-support and firmware findings come from ReleaseSupport.Check and FirmwareSecurity.Check,
 * and FirewallOffDetail builds the text of the disabled-firewall finding. No fields are kept, and
 * each call builds a new list.
 */
using System.IO;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>Güvenlik denetiminin saf karar katmanı: hangi düzeltmenin güvenle otomatik
/// uygulanabileceği ve hangi bulguların gösterileceği.</summary>
public static class LinuxSecurityRules
{
    /// <summary>Toplu onar yalnızca sistemi daha sıkı yapan ve geri dönüşü kolay fixleri uygular:
    /// güvenlik duvarını açar, otomatik yamayı kurar, güvenlik güncellemesi kurar, oturum kilidini
    /// açar, boş ev dizininden diğerlerini çeker, SSH anahtarları 0600. Disk şifreleme, önyükleyici,
    /// SSH sunucusu ve güvenlik modülüne dokunmaz.</summary>
    public static bool IsSafeToAutoApply(string? fixId) => fixId switch
    {
        // ufw-enable izin eklemeden etkinleşmez; ufw kurulu değilse kurup dinleyenlere izin verir.
        "ufw-enable" or "ufw-install" => true,
        "unattended-enable" => true,
        "sec-updates-install" => true,
        "idle-delay" or "screenlock-enable" => true,
        "home-perms" or "ssh-perms" => true,
        _ => false
    };

    /// <summary>Teşhisten bulguları üretir.</summary>
    public static IReadOnlyList<SecurityCheck> Evaluate(LinuxSecurityProbe p)
    {
        // Findings are appended in the order the blocks below run, so the list comes out grouped
        // as network, updates, session and system, with the release-support finding after
        // sec-updates and the firmware finding after Secure Boot.
        var checks = new List<SecurityCheck>();
        // This category string is computed once and shared by every firewall and SSH finding.
        var cat = L.T("Ağ");

        // This chain always adds exactly one "firewall" finding. An active firewalld wins
        // outright. A missing ufw gets the installable ufw-install fix only when apt is available.
        // ufw counts as on only when both its config flag and its active state are true. Any other
        // mix, including null values, falls to the last branch and offers ufw-enable: for example,
        // ufw enabled in config but not running.
        if (p.FirewalldActive == true)
            checks.Add(new SecurityCheck("firewall", cat, L.T("Güvenlik duvarı etkin (firewalld)"),
                L.T("Gelen bağlantılar süzülüyor."), Severity.Info));
        else if (p.UfwInstalled == false && p.AptAvailable == true)
            // UFW hiç kurulu değil ama kurabiliriz: Onar kurup dinleyenlere izin verir.
            checks.Add(new SecurityCheck("firewall", cat, L.T("Güvenlik duvarı kurulu değil"),
                L.T("ufw kurulu değil; gelen bağlantılar süzülmüyor. Onar, ufw'yi kurar ve dinleyen servislere yerel ağdan izin vererek etkinleştirir; izin eklenemezse etkinleştirmez."),
                Severity.Medium, FixId: "ufw-install",
                Items: p.ExposedListeners.Select(ListeningSockets.DisplayName).ToList()));
        else if (p.UfwInstalled == false)
            checks.Add(new SecurityCheck("firewall", cat, L.T("Güvenlik duvarı kurulu değil"),
                L.T("ufw kurulu değil; gelen bağlantılar süzülmüyor."), Severity.Medium)
            { ManualSteps = L.T("Dağıtımınızın paket yöneticisiyle ufw ya da firewalld kurup etkinleştirin.") });
        else if (p.UfwEnabledInConfig == true && p.UfwActive == true)
            checks.Add(new SecurityCheck("firewall", cat, L.T("Güvenlik duvarı etkin (ufw)"),
                L.T("Gelen bağlantılar varsayılan olarak engelleniyor."), Severity.Info));
        else
            checks.Add(new SecurityCheck("firewall", cat, L.T("Güvenlik duvarı kapalı"),
                FirewallOffDetail(p.ExposedListeners), Severity.Medium, FixId: "ufw-enable",
                Items: p.ExposedListeners.Select(ListeningSockets.DisplayName).ToList()));

        // A true SshdActive adds two findings, ssh-root and ssh-password, while false or null adds
        // a single Info finding under the different id "ssh". Only "yes" in any letter case is
        // flagged for root login. Any other value, such as "no", is echoed as Info, and a null
        // value is shown as prohibit-password.
        if (p.SshdActive == true)
        {
            // PermitRootLogin belirtilmemişse OpenSSH'in daha yeni sürümlerinde varsayılan
            // "prohibit-password"tür, güvenli. Biz açılmış zayıf ayarı tersine çeviririz.
            if (string.Equals(p.SshPermitRootLogin, "yes", StringComparison.OrdinalIgnoreCase))
                checks.Add(new SecurityCheck("ssh-root", cat, L.T("SSH ile root girişine izin veriliyor"),
                    L.T("PermitRootLogin yes: root parolası kaba kuvvetle denenebilir. Kapatınca normal kullanıcıyla girip sudo kullanılır."),
                    Severity.High, FixId: "ssh-root-disable"));
            else
                checks.Add(new SecurityCheck("ssh-root", cat, L.T("SSH root girişi kapalı"),
                    $"PermitRootLogin {p.SshPermitRootLogin ?? "prohibit-password"}.", Severity.Info));

            // A null PasswordAuthentication is treated the same as "yes", so an unset option is
            // reported as open. Only an explicit value other than yes gives the key-only Info.
            // This finding carries ManualSteps but no FixId, so no automatic fix is offered.
            if (p.SshPasswordAuthentication is null ||
                string.Equals(p.SshPasswordAuthentication, "yes", StringComparison.OrdinalIgnoreCase))
                checks.Add(new SecurityCheck("ssh-password", cat, L.T("SSH parola ile giriş açık"),
                    L.T("Anahtarla giriş kurulup PasswordAuthentication no yapılırsa parola denemeleri işe yaramaz. Önce anahtarınızın çalıştığından emin olun; Vallevan bunu kendiliğinden kapatmaz."),
                    Severity.Medium)
                { ManualSteps = L.T("Anahtarla girişin çalıştığını doğruladıktan sonra /etc/ssh/sshd_config'te PasswordAuthentication no yapın.") });
            else
                checks.Add(new SecurityCheck("ssh-password", cat, L.T("SSH yalnızca anahtarla giriş"),
                    "PasswordAuthentication no.", Severity.Info));
        }
        else
            // Sunucu yoksa durum sağlıklıdır; bunu eksik saymayız, yalnızca bilgi veririz.
            checks.Add(new SecurityCheck("ssh", cat, L.T("SSH sunucusu çalışmıyor"),
                L.T("Dışarıdan uzak kabuk erişimi yok."), Severity.Info));

        var upd = L.T("Güncellemeler");
        // A null value means unknown and adds no unattended finding at all, unlike sec-updates
        // below, which always adds one.
        if (p.UnattendedUpgradesConfigured == false)
            checks.Add(new SecurityCheck("unattended", upd, L.T("Otomatik güvenlik güncellemeleri kapalı"),
                L.T("unattended-upgrades güvenlik yamalarını siz uğraşmadan kurar."), Severity.Medium,
                FixId: "unattended-enable"));
        else if (p.UnattendedUpgradesConfigured == true)
            checks.Add(new SecurityCheck("unattended", upd, L.T("Otomatik güvenlik güncellemeleri açık"),
                L.T("Güvenlik yamaları kendiliğinden kuruluyor."), Severity.Info));

        // Severity scales with the count: 12 pending updates give High, and 3 give Medium. Zero,
        // or any non-positive count, falls to the Info finding. The probe's package names become
        // the Items list.
        if (p.SecurityUpdatesPending > 0)
            checks.Add(new SecurityCheck("sec-updates", upd,
                L.T($"{p.SecurityUpdatesPending} güvenlik güncellemesi bekliyor"),
                L.T("Onar, bekleyen güvenlik güncellemelerini kurar; hiçbir paketi kaldırmaz. Yazılım Güncelleyici bölümünden de kurabilirsiniz."),
                p.SecurityUpdatesPending >= 10 ? Severity.High : Severity.Medium,
                FixId: "sec-updates-install", Items: p.SecurityUpdatePackages));
        else
            checks.Add(new SecurityCheck("sec-updates", upd, L.T("Bekleyen güvenlik güncellemesi yok"),
                L.T("Bilinen paket listesine göre sistem güncel."), Severity.Info));

        // Sürüm destekten düştüyse bakım ekibi artık güvenlik yaması vermiyor demektir.
        var support = ReleaseSupport.Check(p.Release, p.Today ?? DateOnly.FromDateTime(DateTime.Now));
        // Check may return null, and then no release-support finding is added. When the probe has
        // no Today value, the local current date is passed instead.
        if (support is not null) checks.Add(support);

        // This session category is shared by the screen-lock, auto-login, home and SSH permission
        // findings.
        var sc = L.T("Oturum");
        // At most one screen-lock finding is added, and none when ScreenLockEnabled is null. With
        // the lock on and an idle delay of 0, the result is a Low finding under the separate id
        // "idle". The Info text gets its minutes by integer division: 300 seconds shows 5, 90
        // shows 1 and 30 shows 0. A null delay gives the generic text.
        if (p.ScreenLockEnabled == false)
            checks.Add(new SecurityCheck("screenlock", sc, L.T("Ekran kilidi kapalı"),
                L.T("Bilgisayardan uzaklaşınca oturum açık kalıyor."), Severity.Medium,
                FixId: "screenlock-enable"));
        else if (p.ScreenLockEnabled == true && p.IdleDelaySeconds == 0)
            checks.Add(new SecurityCheck("idle", sc, L.T("Boşta bekleme kilidi devre dışı"),
                L.T("Ekran hiç kendiliğinden kapanmıyor; kilit yalnızca elle devreye giriyor."),
                Severity.Low, FixId: "idle-delay"));
        else if (p.ScreenLockEnabled == true)
            checks.Add(new SecurityCheck("screenlock", sc, L.T("Ekran kilidi açık"),
                p.IdleDelaySeconds is { } s
                    ? L.T($"{s / 60} dakika boşta kalınca kilitlenir.")
                    : L.T("Ekran kilidi etkin."), Severity.Info));

        // Auto-login has no FixId. It offers an OpenCommand and ManualSteps instead, and a null
        // value adds nothing.
        if (p.AutoLoginEnabled == true)
            checks.Add(new SecurityCheck("autologin", sc, L.T("Otomatik oturum açma etkin"),
                L.T("Açılışta parola sorulmuyor; bilgisayara erişen herkes dosyalarınıza ulaşır. Ayarlar › Kullanıcılar'dan kapatın."),
                Severity.Medium, OpenCommand: "gnome-control-center user-accounts")
            { ManualSteps = L.T("Ayarlar › Kullanıcılar'da \"Otomatik Oturum Açma\"yı kapatın.") });
        else if (p.AutoLoginEnabled == false)
            checks.Add(new SecurityCheck("autologin", sc, L.T("Açılışta parola soruluyor"),
                L.T("Otomatik oturum açma kapalı."), Severity.Info));

        // Only the other-read bit is tested. Mode 755 sets it and gives the Low home-perms
        // finding, while 750 or 751 give Info. Group bits and other-execute are not examined, and
        // a null mode adds nothing.
        if (p.HomeMode is { } hm && (hm & UnixFileMode.OtherRead) != 0)
            checks.Add(new SecurityCheck("home-perms", sc, L.T("Ev dizini diğer kullanıcılara açık"),
                L.T("Aynı makinedeki başka hesaplar dosyalarınızı okuyabilir (izin 750 önerilir)."),
                Severity.Low, FixId: "home-perms"));
        else if (p.HomeMode is not null)
            checks.Add(new SecurityCheck("home-perms", sc, L.T("Ev dizini izinleri sıkı"),
                L.T("Diğer kullanıcılar ev dizininizi okuyamaz."), Severity.Info));

        // Yapılacak iş ~/.ssh ile anahtarların iznini daraltmaktır (chmod 700 / 600).
        if (p.LoosePrivateKeys.Count > 0 ||
            p.SshDirMode is { } sm && (sm & (UnixFileMode.OtherWrite | UnixFileMode.OtherRead |
                                             UnixFileMode.GroupWrite | UnixFileMode.GroupRead)) != 0)
            checks.Add(new SecurityCheck("ssh-perms", sc, L.T("SSH anahtar izinleri gevşek"),
                L.T("~/.ssh 700, özel anahtarlar 600 olmalı; ssh de zaten böyle olmadan anahtarı reddeder."),
                Severity.Medium, FixId: "ssh-perms", Items: p.LoosePrivateKeys));
        else if (p.SshDirMode is not null)
            checks.Add(new SecurityCheck("ssh-perms", sc, L.T("SSH anahtar izinleri doğru"),
                L.T("~/.ssh ve anahtar dosyaları yalnızca size ait."), Severity.Info));

        // This system category covers disk encryption, Secure Boot, AppArmor and package sources.
        // Each nullable check here stays silent when its value is null.
        var sys = L.T("Sistem");
        // Disk encryption offers ManualSteps but no FixId, in line with its absence from
        // IsSafeToAutoApply.
        if (p.LuksPresent == false)
            checks.Add(new SecurityCheck("luks", sys, L.T("Disk şifreli değil"),
                L.T("Cihaz çalınırsa diskteki veriler okunabilir. Şifreleme kurulum sırasında seçilir; sonradan için yeniden kurulum ya da elle LUKS gerekir."),
                Severity.Low)
            { ManualSteps = L.T("Disk şifreleme kurulumda seçilir; mevcut sistemi şifrelemek için yedek alıp LUKS ile yeniden kurmanız gerekir.") });
        else if (p.LuksPresent == true)
            checks.Add(new SecurityCheck("luks", sys, L.T("Disk şifreleme (LUKS) var"),
                L.T("En az bir bölüm şifreli."), Severity.Info));

        // Secure Boot is reported with ManualSteps only, since its text points to the BIOS/UEFI
        // settings.
        if (p.SecureBoot == false)
            checks.Add(new SecurityCheck("secureboot", sys, L.T("Güvenli Önyükleme kapalı"),
                L.T("UEFI Secure Boot, açılışta imzasız çekirdek ve önyükleyicileri engeller. BIOS/UEFI ayarlarından açılır."),
                Severity.Low)
            { ManualSteps = L.T("BIOS/UEFI ayarlarında Secure Boot'u açın.") });
        else if (p.SecureBoot == true)
            checks.Add(new SecurityCheck("secureboot", sys, L.T("Güvenli Önyükleme açık"),
                L.T("Önyükleme zinciri imza doğrulamalı."), Severity.Info));

        // FirmwareSecurity.Check gets the probe's Hsi value and may return null, in which case
        // nothing is added.
        var hsi = FirmwareSecurity.Check(p.Hsi);
        if (hsi is not null) checks.Add(hsi);

        // A disabled AppArmor is Medium and carries ManualSteps but no FixId.
        if (p.AppArmorEnabled == false)
            checks.Add(new SecurityCheck("apparmor", sys, L.T("AppArmor devre dışı"),
                L.T("Uygulama sınırlandırma katmanı kapalı; Ubuntu'da varsayılan olarak açıktır."),
                Severity.Medium)
            { ManualSteps = L.T("Terminalde 'sudo systemctl enable --now apparmor' çalıştırın; çekirdek satırında apparmor=0 varsa /etc/default/grub'dan kaldırıp 'sudo update-grub' ardından yeniden başlatın.") });
        else if (p.AppArmorEnabled == true)
            checks.Add(new SecurityCheck("apparmor", sys, L.T("AppArmor etkin"),
                L.T("Uygulamalar profil sınırları içinde çalışıyor."), Severity.Info));

        // Package sources are always Info, whether or not any exist. When some are present, the
        // count goes into the title and the source list into Items.
        if (p.ThirdPartySources.Count > 0)
            checks.Add(new SecurityCheck("sources", sys, L.T($"{p.ThirdPartySources.Count} üçüncü taraf paket kaynağı"),
                L.T("PPA ve dış depolar sisteme root olarak paket kurar; yalnızca güvendiklerinizi tutun."),
                Severity.Info, Items: p.ThirdPartySources));
        else
            checks.Add(new SecurityCheck("sources", sys, L.T("Yalnızca resmi paket kaynakları"),
                L.T("Üçüncü taraf depo tanımlı değil."), Severity.Info));

        // The list is returned as IReadOnlyList, and a new list is built on every call.
        return checks;
    }

    /// <summary>
    /// Builds the detail text for the disabled-ufw finding. Evaluate passes the probe's
    /// ExposedListeners here and also lists them as Items.
    /// </summary>
    public static string FirewallOffDetail(IReadOnlyList<ListeningSocket> exposed)
    {
        var head = L.T("ufw kurulu ama etkin değil. Etkinleştirmek gelen bağlantıları varsayılan olarak engeller.");
        // With no exposed listeners, the text ends with the nothing-exposed sentence and names no
        // services.
        if (exposed.Count == 0) return head + " " + L.T("Şu an dışarıdan erişilebilir bir servis görünmüyor.");
        // Names keep the order of the input list: two listeners give their two DisplayName values
        // joined as "first, second".
        var names = string.Join(", ", exposed.Select(ListeningSockets.DisplayName));
        // The names are interpolated before the call to L.T, so that call receives a different
        // string for each set of services.
        return $"{head} {L.T($"Şu an dinleyen ve etkilenecek servisler: {names}. Etkinleştirirken bunlara yerel ağdan erişim için otomatik izin kuralı eklenir; eklenemezse (ör. alt ağ bulunamazsa) etkinleştirme yapılmaz.")}";
    }
}
