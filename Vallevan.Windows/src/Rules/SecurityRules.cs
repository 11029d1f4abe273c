/*
 * Turns one SecurityProbe snapshot into an ordered list of SecurityCheck results. Each result
 * carries an id, a localized title and explanation, a severity, a flag that is true on the
 * branches reporting a healthy state, an optional SecurityFix and a target to open. Evaluate calls
 * one private builder per area. Most builders always produce an entry, while the recovery-key,
 * Secure Boot certificate, Smart App Control and Windows version builders return null when they do
 * not apply, and Evaluate then skips them. Every outcome is decided from the probe's fields,
 * including its Now value, rather than from the system clock.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>Salt okunur güvenlik denetimi. <see cref="Evaluate"/> yan etkisizdir; sonuç yalnızca probe'a bağlıdır.</summary>
public static class SecurityRules
{
    /// <summary>Bu yaştan eski imzalarda düzeltme önerilir (bkz. SecurityFix.UpdateDefenderSignatures).</summary>
    public const int SignatureMaxAgeDays = 7;

    /// <summary>Windows 11'in ilk sürümünün yapı numarası (21H2).</summary>
    public const int Windows11MinBuild = 22000;
    /// <summary>
    /// Threshold for the 22H2 release; LSA protection, the driver blocklist and Smart App Control
    /// all branch on a build at or above this value.
    /// </summary>
    public const int Windows11_22H2Build = 22621;
    /// <summary>Kapatılan Akıllı Uygulama Denetimi'nin Windows Güvenliği'nden yeniden açılabildiği ilk yapı.</summary>
    public const int SmartAppControlReenableMinBuild = 26220;

    /// <summary>
    /// Targets handed to the checks as the page to open; the Defender ones use the windowsdefender:
    /// URI scheme, and the sub-paths select a section of Windows Security.
    /// </summary>
    public const string DefenderTarget = "windowsdefender:";
    public const string CoreIsolationTarget = "windowsdefender://coreisolation";
    public const string AppBrowserTarget = "windowsdefender://appbrowser";
    public const string ThreatSettingsTarget = "windowsdefender://threatsettings";
    public const string RansomwareTarget = "windowsdefender://ransomwareprotection";

    /// <summary>
    /// Rows are in ascending build order, each with a consumer and an enterprise end-of-support
    /// date. Windows11Support depends on this order in two ways: it takes the last row whose Build
    /// is not above the running build, and it treats the final row as the newest release. A new
    /// release must therefore be appended at the end.
    /// </summary>
    public static readonly (int Build, string Name, DateOnly HomeEnd, DateOnly EnterpriseEnd)[] Windows11Releases =
    [
        (22000, "21H2", new DateOnly(2023, 10, 10), new DateOnly(2024, 10, 8)),
        (22621, "22H2", new DateOnly(2024, 10, 8), new DateOnly(2025, 10, 14)),
        (22631, "23H2", new DateOnly(2025, 11, 11), new DateOnly(2026, 11, 10)),
        (26100, "24H2", new DateOnly(2026, 10, 13), new DateOnly(2027, 10, 12)),
        (26200, "25H2", new DateOnly(2027, 10, 12), new DateOnly(2028, 10, 10)),
    ];

    /// <summary>Bekleyen yeniden başlatma anımsatıcısının susturulabildiği gün sayısı (bkz. <see cref="SecurityCheck.SuppressibleForDays"/>).</summary>
    public const int RebootAcknowledgeDays = 1;

    /// <summary>Yeni sertifikanın Güvenli Önyükleme veritabanına yazılması Windows Update üzerinden, genellikle birkaç yeniden başlatmada olur.</summary>
    public const int SecureBootCertsAcknowledgeDays = 30;

    /// <summary>
    /// Both properties call L.T on every read instead of caching the text; BitLockerRecovery uses
    /// both when it builds the entry for a volume that has a recovery password.
    /// </summary>
    public static string RecoveryKeyTitle => L.T("Disk şifreli — kurtarma anahtarınızın nerede olduğunu bildiğinizden emin olun");
    public static string RecoveryKeyAcknowledgeLabel => L.T("Yedekledim");

    /// <summary>Onayla-ve-Uygula akışında otomatik çalıştırılmaya güvenli mi.</summary>
    public static bool IsSafeToAutoApply(SecurityFix fix) => fix switch
    {
        SecurityFix.FirewallOn or SecurityFix.UacOn or SecurityFix.SmartScreenWarn
            or SecurityFix.WindowsUpdateManual or SecurityFix.UpdateDefenderSignatures
            or SecurityFix.PuaOn => true,
        _ => false
    };

    /// <summary>Tüm denetimleri çalıştırır; sonuç yalnızca <paramref name="p"/>'ye bağlıdır.</summary>
    public static IReadOnlyList<SecurityCheck> Evaluate(SecurityProbe p)
    {
        // Checks are appended in a fixed order and the returned list keeps that order; these six
        // are added for every probe, before any conditional entry.
        var checks = new List<SecurityCheck>
        {
            Defender(p),
            Firewall(p),
            Uac(p),
            SmartScreen(p),
            RemoteDesktop(p),
            AutoLogon(p),
        };

        // Placed directly after the auto-logon entry it relates to; a null AutoLogon or a false
        // HasDefaultPassword both leave it out.
        if (p.AutoLogon?.HasDefaultPassword == true)
            checks.Add(StoredPassword());

        checks.Add(BitLocker(p));
        // BitLocker always yields an entry, but BitLockerRecovery returns null when the drive is
        // not encrypted, or when no recovery password exists and protection is off.
        var bitLockerRecovery = BitLockerRecovery(p);
        if (bitLockerRecovery is not null)
            checks.Add(bitLockerRecovery);

        checks.Add(SecureBoot(p));
        // Same pattern as BitLocker: Secure Boot always gets an entry, while the certificate entry
        // exists only when Secure Boot is reported on.
        var secureBootCerts = SecureBootCertificates(p);
        if (secureBootCerts is not null)
            checks.Add(secureBootCerts);

        // The SMBv1 and Windows Update service checks are added unconditionally and cannot return
        // null.
        checks.Add(Smb1(p));
        checks.Add(WindowsUpdateService(p));

        // Bu üç denetim yalnızca birincil antivirüs Microsoft Defender iken anlamlı.
        if (DefenderInUse(p))
        {
            // When DefenderInUse is false, these three entries are left out entirely rather than
            // reported as failing.
            checks.Add(Pua(p));
            checks.Add(TamperProtection(p));
            checks.Add(ControlledFolderAccess(p));
        }

        // Memory integrity, LSA protection and the driver blocklist are added whatever antivirus
        // is in use.
        checks.Add(MemoryIntegrity(p));
        checks.Add(LsaProtection(p));
        checks.Add(DriverBlocklist(p));

        // Null for an unknown build or for one older than 22H2.
        var smartAppControl = SmartAppControl(p);
        if (smartAppControl is not null)
            checks.Add(smartAppControl);

        // Null for an unknown build or for a server product.
        var windowsVersion = WindowsVersion(p);
        if (windowsVersion is not null)
            checks.Add(windowsVersion);

        // The reboot reminder comes last and is present only while a reboot is pending.
        if (p.RebootPending)
            checks.Add(RebootPending());

        // A new List is built on each call and handed out typed as IReadOnlyList.
        return checks;
    }

    /// <summary>Defender birincil antivirüs mü: antivirüs etkin ve ya gerçek zamanlı koruma açık ya da kayıtlı başka bir antivirüs yok.</summary>
    private static bool DefenderInUse(SecurityProbe p)
    {
        // Example: antivirus enabled with real-time protection off and no other registered
        // antivirus still counts as Defender in use; the same state with one other antivirus
        // listed does not.
        var defender = p.Defender;
        // The property pattern treats a null OtherAntivirus list the same as an empty one.
        if (defender is not null && defender.AntivirusEnabled)
            return defender.RealTimeProtectionEnabled || p.OtherAntivirus is not { Count: > 0 };

        // A missing Defender status or a disabled antivirus gives false, so Evaluate drops the
        // PUA, tamper and folder-access entries.
        return false;
    }

    private static SecurityCheck Defender(SecurityProbe p)
    {
        // Branches run from an unreadable status, through a disabled or passive state, to
        // signature age; only the stale-signature branch offers a fix.
        var defender = p.Defender;
        // A null status means the Defender status query returned nothing; the entry is Low, not
        // passing and has no fix.
        if (defender is null)
            return new(
                "defender", "Microsoft Defender",
                L.T("Durum okunamadı (Get-MpComputerStatus yanıt vermedi). Başka bir antivirüs kullanıyor olabilirsiniz; Windows Güvenliği'nden denetleyin."),
                Severity.Low, false, SecurityFix.None, DefenderTarget);

        // Either switch being off lands here. Another registered antivirus turns the result into a
        // passing Low entry; otherwise the entry is Medium and offers only manual steps.
        if (!defender.AntivirusEnabled || !defender.RealTimeProtectionEnabled)
        {
            // Yalnızca Defender pasifse başka antivirüs raporlanır.
            if (p.OtherAntivirus is { Count: > 0 })
                return new("defender", "Microsoft Defender",
                    L.T($"Defender pasif; koruma {string.Join(", ", p.OtherAntivirus)} tarafından sağlanıyor (Windows Güvenlik Merkezi'ne kayıtlı ve etkin). İki antivirüsün aynı anda çalışmaması normaldir."),
                    Severity.Low, true, SecurityFix.None, DefenderTarget);

            // AntivirusEnabled is tested before real-time protection, so when both are off the
            // antivirus message is the one shown.
            return !defender.AntivirusEnabled
                ? new("defender", "Microsoft Defender",
                    L.T("Antivirüs kapalı. Başka bir antivirüs kullanmıyorsanız cihaz zararlı yazılımlara karşı denetimsiz kalır. Windows bunu yalnızca sizin açmanıza izin verir (Kurcalama Koruması)."),
                    Severity.Medium, false, SecurityFix.None, DefenderTarget,
                    ManualSteps: L.T("Windows Güvenliği › Virüs ve tehdit koruması'nı açıp korumayı etkinleştirin."))
                : new("defender", "Microsoft Defender",
                    L.T("Gerçek zamanlı koruma kapalı: dosyalar açılırken denetlenmiyor. Windows bunu yalnızca sizin açmanıza izin verir (Kurcalama Koruması)."),
                    Severity.Medium, false, SecurityFix.None, DefenderTarget,
                    ManualSteps: L.T("Windows Güvenliği › Virüs ve tehdit koruması › Ayarları yönet'ten 'Gerçek zamanlı koruma'yı açın."));
        }

        // Appended to each enabled-state message below. It begins with a space so it can follow a
        // sentence directly, and it is empty when no quick-scan time is known.
        string scanNote = defender.QuickScanEndTime is { } scan
            ? " " + L.T($"Son hızlı tarama {TimeFormatter.Relative(scan, p.Now)}.")
            : "";

        // The 'is var days' pattern always matches, so it only names the age; the branch is taken
        // whenever a signature time exists. The age is truncated to whole days and clamped at
        // zero, so a time later than Now gives 0. Example: an age of 9.6 days gives 9.
        if (defender.SignatureLastUpdated is { } last && (int)Math.Max(0, (p.Now - last).TotalDays) is var days)
        {
            // The test is strictly greater, so an age of exactly 7 days still counts as current; 9
            // days yields the Medium entry with UpdateDefenderSignatures.
            return days > SignatureMaxAgeDays
                ? new("defender", "Microsoft Defender",
                    L.T($"Etkin, gerçek zamanlı koruma açık; ancak imzalar {days} gündür güncellenmemiş (son güncelleme {TimeFormatter.Relative(last, p.Now)}). Yeni tehditler tanınmayabilir. Onarım imzaları şimdi indirir (MpCmdRun -SignatureUpdate); başarısız olursa internet bağlantısını ve Windows Update'i denetleyin.{scanNote}"),
                    Severity.Medium, false, SecurityFix.UpdateDefenderSignatures, DefenderTarget)
                : new("defender", "Microsoft Defender",
                    L.T($"Etkin, gerçek zamanlı koruma açık; imzalar {TimeFormatter.Relative(last, p.Now)} güncellendi.{scanNote}"),
                    Severity.Low, true, SecurityFix.None, DefenderTarget);
        }

        // Without a signature time the entry still passes, because both protections are on.
        return new("defender", "Microsoft Defender",
            L.T($"Etkin, gerçek zamanlı koruma açık; imza tarihi okunamadı.{scanNote}"),
            Severity.Low, true, SecurityFix.None, DefenderTarget);
    }

    private static SecurityCheck Firewall(SecurityProbe p)
    {
        string title = L.T("Güvenlik duvarı");
        // A null Firewall means the profile states could not be read; the entry then does not pass
        // and offers no fix.
        var fw = p.Firewall;

        if (fw is null)
            return new("firewall", title,
                L.T("Profil durumları okunamadı (netsh yanıt vermedi)."),
                Severity.Low, false, SecurityFix.None, "ms-settings:windowsdefender");

        // Any profile that is off is a Medium problem with the FirewallOn fix, whichever profile
        // it is.
        if (fw.AnyOff)
        {
            // The text depends on FirewallAtRiskPorts. An empty list says no listening service
            // lacks an allow rule. Otherwise each port is named through
            // RemoteAccessPorts.DisplayName, and the text says the fix adds local-network allow
            // rules first and does not enable the firewall if that fails.
            string detail = L.T($"Kapalı profiller: {string.Join(", ", fw.OffProfiles)}. Güvenlik duvarı istenmeyen gelen bağlantıları engeller.");
            // Dinleyen servis yoksa bu söylenir; varsa etkilenecek servisler listelenir.
            detail += p.FirewallAtRiskPorts.Count == 0
                ? " " + L.T("Şu an dışarıdan erişilebilir, izin kuralı olmayan bir servis görünmüyor.")
                : " " + L.T($"Şu an dinleyen ve etkilenecek servisler: {string.Join(", ", p.FirewallAtRiskPorts.Select(RemoteAccessPorts.DisplayName))}.") + " " +
                  L.T("Onarım, açmadan önce bunlara yerel ağdan erişim için otomatik izin kuralı ekler; eklenemezse etkinleştirme yapılmaz.");
            return new("firewall", title, detail, Severity.Medium, false, SecurityFix.FirewallOn, "ms-settings:windowsdefender");
        }

        // Reached only when the states are known and no profile is off.
        return new("firewall", title, L.T("Tüm profillerde açık."),
            Severity.Low, true, SecurityFix.None, "ms-settings:windowsdefender");
    }

    private static SecurityCheck Uac(SecurityProbe p)
    {
        string title = L.T("Kullanıcı Hesabı Denetimi (UAC)");
        var uac = p.Uac;
        // An unreadable setting is Low and not passing, and the only way forward is opening the
        // UAC settings program.
        if (uac is null)
            return new("uac", title, L.T("Ayar okunamadı."), Severity.Low, false, SecurityFix.None, "UserAccountControlSettings.exe");

        // Any EnableLua value other than 1 counts as UAC off. This test runs before the
        // prompt-behaviour test, so a disabled UAC is never reported as a prompt problem.
        if (uac.EnableLua != 1)
            return new("uac", title,
                L.T("UAC kapalı: her program sormadan yönetici yetkisi alabilir. Onarım UAC'yi açar; etkili olması için yeniden başlatma gerekir."),
                Severity.Medium, false, SecurityFix.UacOn, "UserAccountControlSettings.exe", RestartNeeded: true, NeedsAdmin: true);

        // With UAC on, a ConsentPromptBehaviorAdmin of 0 gets the same UacOn fix with a restart;
        // any other value passes.
        if (uac.ConsentPromptBehaviorAdmin == 0)
            return new("uac", title,
                L.T("UAC sormadan yükseltiyor (ConsentPromptBehaviorAdmin = 0). Onarım varsayılan onay istemini geri getirir."),
                Severity.Medium, false, SecurityFix.UacOn, "UserAccountControlSettings.exe", RestartNeeded: true, NeedsAdmin: true);

        return new("uac", title, L.T("Açık; yönetici yetkisi isteyen işlemler onay soruyor."),
            Severity.Low, true, SecurityFix.None, "UserAccountControlSettings.exe");
    }

    private static SecurityCheck SmartScreen(SecurityProbe p)
    {
        // SmartScreen is a string; only 'Off', compared without regard to case, is a problem, and
        // it gets the SmartScreenWarn fix.
        if (string.Equals(p.SmartScreen, "Off", StringComparison.OrdinalIgnoreCase))
            return new("smartscreen", "SmartScreen",
                L.T("Uygulama ve dosya denetimi kapalı; internetten inen tanınmayan programlar uyarısız çalışır. Onarım 'Uyar' düzeyine alır."),
                Severity.Medium, false, SecurityFix.SmartScreenWarn, "windowsdefender://smartscreen");

        // Null or empty is shown as the default and 'Block' as blocking; every other string,
        // including unexpected values, is shown as warn.
        string state = string.IsNullOrEmpty(p.SmartScreen)
            ? L.T("açık (varsayılan)")
            : p.SmartScreen.Equals("Block", StringComparison.OrdinalIgnoreCase)
                ? L.T("açık (engelle)")
                : L.T("açık (uyar)");

        return new("smartscreen", "SmartScreen", L.T($"Uygulama ve dosya denetimi {state}."),
            Severity.Low, true, SecurityFix.None, "windowsdefender://smartscreen");
    }

    private static SecurityCheck RemoteDesktop(SecurityProbe p)
    {
        string title = L.T("Uzak Masaüstü");
        // RemoteDesktopEnabled is a nullable bool. True is reported as Low, not passing and with
        // no fix; false passes; null means unreadable.
        return p.RemoteDesktopEnabled switch
        {
            true => new("rdp", title,
                L.T("Uzak Masaüstü bağlantıları açık. Bilinçli kullanıyorsanız güçlü parola ve ağ düzeyinde kimlik doğrulama yeterlidir; kullanmıyorsanız 'Ayarları aç' ile kapatmak saldırı yüzeyini küçültür."),
                Severity.Low, false, SecurityFix.None, "SystemPropertiesRemote.exe"),
            false => new("rdp", title, L.T("Kapalı."),
                Severity.Low, true, SecurityFix.None, "SystemPropertiesRemote.exe"),
            _ => new("rdp", title, L.T("Ayar okunamadı."),
                Severity.Low, false, SecurityFix.None, "SystemPropertiesRemote.exe"),
        };
    }

    private static SecurityCheck AutoLogon(SecurityProbe p)
    {
        string title = L.T("Otomatik oturum açma");
        // Ordinal comparison with the string "1"; a null AutoLogon or any other value reads as off
        // and passes.
        if (p.AutoLogon?.AutoAdminLogon == "1")
            return new("autologon", title,
                L.T("Windows parola sormadan oturum açıyor: cihazı açan herkes hesabınıza girer. Onarım bunu kapatır (bilinçli bir tercihse işaretlemeyin)."),
                Severity.Medium, false, SecurityFix.AutoLogonOff, "netplwiz.exe", NeedsAdmin: false);
        return new("autologon", title, L.T("Kapalı; oturum açarken parola soruluyor."),
            Severity.Low, true, SecurityFix.None, "netplwiz.exe");
    }

    /// <summary>
    /// Does not read the probe. Evaluate adds it only when HasDefaultPassword is true, and its
    /// RemoveStoredPassword fix deletes the stored value.
    /// </summary>
    private static SecurityCheck StoredPassword() => new("autologon-password", L.T("Kayıt defterinde düz metin parola"),
        L.T("Winlogon altında DefaultPassword değeri var: hesap parolanız şifrelenmeden duruyor ve bu makinedeki her yönetici okuyabilir. Onarım değeri siler."),
        Severity.Medium, false, SecurityFix.RemoveStoredPassword, "netplwiz.exe");

    private static SecurityCheck BitLocker(SecurityProbe p)
    {
        string title = L.T("BitLocker (sistem sürücüsü)");
        // The detailed volume from Extras is consulted first. The coarse BitLocker state is used
        // when Extras or its volume is null, or when the volume is neither encrypted nor
        // decrypting.
        var volume = p.Extras?.BitLocker;

        if (volume is not null)
        {
            // Encrypted with protection on passes and lists the protectors from ProtectorSummary.
            if (volume.IsEncrypted && volume.ProtectionOn)
                return new("bitlocker", title,
                    L.T($"Koruma açık; disk çalınsa da veriler okunamaz (koruyucular: {volume.ProtectorSummary})."),
                    Severity.Low, true, SecurityFix.None, "ms-settings:deviceencryption");

            // Encrypted with protection off does not pass, but it stays Low with no fix and only
            // manual steps; the text treats suspension during updates as normal.
            if (volume.IsEncrypted)
                return new("bitlocker", title,
                    L.T("Disk şifreli ama koruma askıda ya da etkinleştirilmeyi bekliyor: şifreleme anahtarı diskte açıkta duruyor, disk çalınırsa veriler okunabilir. Güncellemeler sırasında kısa süre askıya alınması normaldir; yeniden başlatınca kendiliğinden sürer. Windows 11 24H2'de yerel hesapla kurulan bilgisayarlarda Microsoft hesabıyla oturum açılana kadar bu durumda kalır."),
                    Severity.Low, false, SecurityFix.None, "ms-settings:deviceencryption",
                    ManualSteps: L.T("Ayarlar › Gizlilik ve güvenlik › Cihaz şifreleme'yi açın (Microsoft hesabıyla oturum açınca " +
                        "kurtarma anahtarı yedeklenir ve koruma başlar) ya da Denetim Masası › BitLocker'dan 'Korumayı sürdür'ü seçin."));

            // A decrypting volume is reported here and never reaches the coarse switch.
            if (volume.IsDecrypting)
                return new("bitlocker", title, L.T("Şifre çözülüyor: sistem sürücüsündeki BitLocker kaldırılıyor."), Severity.Low, false,
                    SecurityFix.None, "ms-settings:deviceencryption");
        }

        // Only Off is Medium. The discard arm covers any BitLockerState other than On, Off and
        // Unknown, and its text attributes that state to a Home edition or missing admin rights.
        return p.BitLocker switch
        {
            BitLockerState.On => new("bitlocker", title, L.T("Koruma açık; disk çalınsa da veriler okunamaz."),
                Severity.Low, true, SecurityFix.None, "ms-settings:deviceencryption"),
            BitLockerState.Off => new("bitlocker", title,
                L.T("Sistem sürücüsü şifrelenmemiş. Disk şifreleme kayıp/çalınma durumunda verileri korur. Şifrelemeyi Vallevan başlatmaz: kurtarma anahtarını sizin saklamanız gerekir, yoksa veriler geri alınamaz hâle gelebilir."),
                Severity.Medium, false, SecurityFix.None, "ms-settings:deviceencryption",
                ManualSteps: L.T("Ayarlar › Gizlilik ve güvenlik › Cihaz şifreleme / BitLocker'ı açın; kurtarma anahtarını Microsoft " +
                    "hesabınıza ya da bir USB belleğe kaydedip saklayın.")),
            BitLockerState.Unknown => new("bitlocker", title,
                L.T("Durum çözümlenemedi (manage-bde çıktısı beklenmedik)."),
                Severity.Low, false, SecurityFix.None, "ms-settings:deviceencryption"),
            _ => new("bitlocker", title,
                L.T("Okunamadı: Home sürümde BitLocker yoktur, diğer sürümlerde durum için yönetici yetkisi gerekir."),
                Severity.Low, false, SecurityFix.None, "ms-settings:deviceencryption"),
        };
    }

    /// <summary>Sistem sürücüsü şifreliyse 48 haneli kurtarma anahtarının varlığını bildirir; anahtarın kendisi burada okunmaz.
    /// Şifreli değilse ya da anahtar yokken koruma kapalıysa null döner.</summary>
    private static SecurityCheck? BitLockerRecovery(SecurityProbe p)
    {
        // Passed, after the account link, to both the unreadable-protector entry and the
        // has-password entry below.
        string title = L.T("Microsoft hesabında gör");
        var volume = p.Extras?.BitLocker;
        // Encryption comes from the detailed volume when present, otherwise from the coarse state
        // being On. Example: no Extras with BitLocker On gives true; no Extras with Off gives
        // false, and the method returns null.
        bool encrypted = volume?.IsEncrypted ?? p.BitLocker == BitLockerState.On;
        if (!encrypted) return null;

        // Encrypted but the protectors are unknown: the entry is Low, not passing and has no fix.
        if (volume is null)
            return new("bitlocker-recovery", L.T("BitLocker kurtarma anahtarı"),
                L.T("Kurtarma anahtarı koruyucuları okunamadı (Get-BitLockerVolume yönetici yetkisi ister). " +
                    "Microsoft hesabıyla oturum açtıysanız anahtar orada yedeklenmiştir."),
                Severity.Low, false, SecurityFix.None,
                "https://account.microsoft.com/devices/recoverykey", title, false, true);

        // With a recovery password the entry is informational. Its id appends the volume
        // Fingerprint, so a different fingerprint gives a different id; the message ties this to
        // being asked again when the protectors change.
        if (volume.HasRecoveryPassword)
        {
            // RecoveryKeyJustAdded prefixes a note telling the user to save the newly added key;
            // the trailing space separates it from the main text.
            string note = p.RecoveryKeyJustAdded
                ? L.T("Vallevan az önce yeni bir kurtarma anahtarı ekledi: şimdi 'Anahtarı dosyaya kaydet…' ile kaydedin.") + " "
                : "";
            return new("bitlocker-recovery-" + volume.Fingerprint,
                RecoveryKeyTitle,
                note + L.T($"Sistem sürücüsü şifreli (koruyucular: {volume.ProtectorSummary}). Anakart, TPM ya da UEFI ayarları değişirse (ör. BIOS güncellemesi, onarım) Windows açılışta 48 haneli kurtarma anahtarını ister; anahtar yoksa veriler geri alınamaz.") + " " +
                    L.T("Microsoft hesabıyla oturum açtıysanız anahtar orada yedeklenmiştir. 'Anahtarı dosyaya kaydet…' anahtarı yalnızca siz isteyince okur ve seçtiğiniz dosyaya yazar; Vallevan onu başka hiçbir yerde göstermez ya da saklamaz.") + " " +
                    L.T("Anahtarın yerini biliyorsanız 'Yedekledim' deyin; koruyucular değişirse yeniden sorulur."),
                Severity.Low, false, SecurityFix.None,
                "https://account.microsoft.com/devices/recoverykey", title, false, true,
                L.F("Kurtarma anahtarınızı {0} adresinde bulun ya da 'Anahtarı dosyaya kaydet…' ile bir USB belleğe kaydedip yazdırın; sonra 'Yedekledim' deyin.", "https://account.microsoft.com/devices/recoverykey"),
                null, RecoveryKeyAcknowledgeLabel, false, true);
        }

        // Kurtarma anahtarı yok: yalnızca koruma açıksa sorun.
        if (!volume.ProtectionOn)
            return null;

        // No recovery password with protection on is Medium and carries AddRecoveryPassword; the
        // text says existing protectors are left as they are.
        return new("bitlocker-recovery", L.T("BitLocker kurtarma anahtarı yok"),
            L.T($"Disk şifreli ama 48 haneli kurtarma anahtarı (kurtarma parolası) yok; koruyucular: {volume.ProtectorSummary}. TPM ya da anakart değişirse ya da TPM sıfırlanırsa disk açılamaz ve veriler kaybolur.") + " " +
                L.T("Onarım 'manage-bde -protectors -add C: -RecoveryPassword' ile bir kurtarma anahtarı ekler (var olan koruyuculara dokunmaz); ardından satırdaki 'Anahtarı dosyaya kaydet…' ile saklayın."),
            Severity.Medium, false, SecurityFix.AddRecoveryPassword, "ms-settings:deviceencryption");
    }

    /// <summary>
    /// SecureBootEnabled is a nullable bool. None of the three arms has a fix or a target, since
    /// the Off text says the setting lives in firmware.
    /// </summary>
    private static SecurityCheck SecureBoot(SecurityProbe p) => p.SecureBootEnabled switch
    {
        true => new("secureboot", L.T("Güvenli Önyükleme"), L.T("Açık; önyükleme zinciri imzalı bileşenlerle sınırlı."),
            Severity.Low, true, SecurityFix.None, null),
        false => new("secureboot", L.T("Güvenli Önyükleme"),
            L.T("Kapalı. Önyükleme sırasında yüklenen zararlı yazılımlara karşı koruma sağlar; UEFI (BIOS) ayarlarından açılır, Vallevan bunu değiştiremez."),
            Severity.Medium, false, SecurityFix.None, null,
            ManualSteps: L.T("Bilgisayarı yeniden başlatıp UEFI (BIOS) ayarlarına girin ve Secure Boot'u etkinleştirin (disk eski " +
                "MBR/Legacy kipindeyse önce üreticinin yönergesine bakın).")),
        _ => new("secureboot", L.T("Güvenli Önyükleme"), L.T("Okunamadı (eski BIOS modu ya da yetki yok)."),
            Severity.Low, false, SecurityFix.None, null),
    };

    /// <summary>Yalnızca Güvenli Önyükleme açıkken, UEFI db'de "Windows UEFI CA 2023" sertifikasının bulunup bulunmadığını denetler;
    /// aksi hâlde null döner.</summary>
    private static SecurityCheck? SecureBootCertificates(SecurityProbe p)
    {
        // Only an explicit true continues; false and null both return null, and Evaluate then
        // leaves out the certificate entry.
        if (p.SecureBootEnabled != true)
            return null;

        string title = L.T("Güvenli Önyükleme sertifikaları (2023)");
        // The db flag from Extras wins when present. The fallback maps only a status of "Updated"
        // to true; any other status, including "InProgress", becomes null and shows the unreadable
        // message. A false value can therefore only come from Extras.
        bool? updated = p.Extras?.DbHasWindowsUefiCa2023
                        ?? (string.Equals(p.SecureBootCa2023Status, "Updated", StringComparison.OrdinalIgnoreCase) ? true : (bool?)null);

        // Appended to both the passing and the failing text, but only when Extras reports the KEK
        // certificate explicitly missing; null adds nothing.
        string suffix = p.Extras?.KekHas2023 == false
            ? " " + L.T("KEK 2023 sertifikası henüz yok; gelecekteki Güvenli Önyükleme güncellemeleri için üreticinin UEFI (BIOS) güncellemesi gerekebilir.")
            : "";

        // The false arm adds the in-progress note when the status string says so, and passes
        // SecureBootCertsAcknowledgeDays so the reminder can be silenced for that many days.
        return updated switch
        {
            true => new("secureboot-certs", title,
                L.T("UEFI db'de \"Windows UEFI CA 2023\" var: 2011 sertifikalarının süresi 2026'da dolduktan sonra da önyükleme yöneticisi ve Güvenli Önyükleme güncellemeleri alınabilir.") + suffix,
                Severity.Low, true, SecurityFix.None, "ms-settings:windowsupdate"),
            false => new("secureboot-certs", title,
                L.T("UEFI db'de \"Windows UEFI CA 2023\" sertifikası yok. Microsoft'un 2011 tarihli Güvenli Önyükleme sertifikalarının süresi Haziran 2026 (KEK ve üçüncü taraf UEFI CA) ile Ekim 2026 (Windows Production PCA 2011) arasında doluyor. Yeni sertifika gelmezse bilgisayar açılmaya devam eder ama önyükleme yöneticisi ve Güvenli Önyükleme güvenlik güncellemelerini alamaz. Sertifikayı Windows Update kendisi yükler; bazı bilgisayarlarda üreticinin UEFI (BIOS) güncellemesi gerekir.") +
                  (string.Equals(p.SecureBootCa2023Status, "InProgress", StringComparison.OrdinalIgnoreCase) ? " " + L.T("Windows yüklemeye başlamış (UEFICA2023Status = InProgress); bir iki yeniden başlatmadan sonra yeniden bakın.") : "") +
                  suffix,
                Severity.Low, false, SecurityFix.None, "ms-settings:windowsupdate", null, false, true,
                L.T("Windows Update'ten tüm güncellemeleri kurup bilgisayarı yeniden başlatın; sertifika yine gelmezse üreticinin sitesinden UEFI/BIOS güncellemesini kurun."),
                SecureBootCertsAcknowledgeDays, null, true, false),
            null => new("secureboot-certs", title,
                L.T("Sertifika durumu okunamadı (Get-SecureBootUEFI yönetici yetkisi ister)."),
                Severity.Low, false, SecurityFix.None, "ms-settings:windowsupdate"),
        };
    }

    /// <summary>SMBv1 sunucusunun açık olup olmadığını denetler; onarım (<see cref="SecurityFix.Smb1Off"/>) onu kapatır.</summary>
    private static SecurityCheck Smb1(SecurityProbe p)
    {
        string title = L.T("SMBv1 sunucusu");
        // Only an explicit true fails. Null is reported the same as false, as off and passing,
        // with no target.
        return p.Smb1Enabled == true
            ? new("smb1", title,
                L.T("SMBv1 açık: WannaCry gibi saldırıların kullandığı eski protokol. Onarım kayıt defterinden kapatır; yeniden başlatma gerekir. Çok eski ağ cihazları etkilenebilir."),
                Severity.Medium, false, SecurityFix.Smb1Off, "ms-settings:optionalfeatures", RestartNeeded: true, NeedsAdmin: true)
            : new("smb1", title, L.T("Kapalı."),
                Severity.Low, true, SecurityFix.None, null);
    }

    private static SecurityCheck WindowsUpdateService(SecurityProbe p)
    {
        string title = L.T("Windows Update servisi");
        // Disabled is the only failing start type; any other non-null value passes, and null means
        // unreadable. The 'not null' arm must stay after Disabled because switch arms are tried in
        // order.
        return p.WindowsUpdateStart switch
        {
            ServiceStart.Disabled => new("wuauserv", title,
                L.T("Servis devre dışı: güvenlik güncellemeleri inmez. Onarım başlatma türünü 'Elle' yapar (Windows'un varsayılanı)."),
                Severity.Medium, false, SecurityFix.WindowsUpdateManual, "ms-settings:windowsupdate"),
            not null
                => new("wuauserv", title, L.T("Etkin."),
                    Severity.Low, true, SecurityFix.None, "ms-settings:windowsupdate"),
            _ => new("wuauserv", title, L.T("Başlatma türü okunamadı."),
                Severity.Low, false, SecurityFix.None, "ms-settings:windowsupdate"),
        };
    }

    private static SecurityCheck Pua(SecurityProbe p)
    {
        string title = L.T("İstenmeyebilecek uygulamaları engelleme (PUA)");
        // A null Extras makes the switch value null, which falls to the unreadable arm. Both 0 and
        // 2 carry PuaOn, one of the fixes IsSafeToAutoApply allows.
        return p.Extras?.PuaProtection switch
        {
            1 => new("pua", title,
                L.T("Açık: reklam yazılımı, paketlenmiş yükleyiciler ve kripto para madencileri gibi istenmeyebilecek uygulamalar engelleniyor."),
                Severity.Low, true, SecurityFix.None, AppBrowserTarget),
            0 => new("pua", title,
                L.T("Kapalı: Defender, kötü amaçlı sayılmayan ama istenmeyebilecek uygulamaları (reklam yazılımı, yanında başka program kuran yükleyiciler, kripto madencileri) engellemiyor. Onarım PUA korumasını açar (Set-MpPreference -PUAProtection Enabled); gerekirse Windows Güvenliği › Uygulama ve tarayıcı denetimi › İtibar tabanlı koruma'dan kapatılabilir."),
                Severity.Low, false, SecurityFix.PuaOn, AppBrowserTarget),
            2 => new("pua", title,
                L.T("Yalnızca denetim kipinde: istenmeyebilecek uygulamalar engellenmiyor, yalnızca kaydediliyor (çoğunlukla bir kuruluş ilkesidir). Onarım engelleme kipine alır."),
                Severity.Low, false, SecurityFix.PuaOn, AppBrowserTarget, NeedsAdmin: false),
            _ => new("pua", title, L.T("Durum okunamadı (Get-MpPreference)."),
                Severity.Low, false, SecurityFix.None, AppBrowserTarget),
        };
    }

    /// <summary>Kurcalama Koruması'nı Windows yalnızca kullanıcının açmasına izin verir; bu yüzden onarımı yoktur.</summary>
    private static SecurityCheck TamperProtection(SecurityProbe p)
    {
        string title = L.T("Kurcalama Koruması");
        // The probe's own TamperProtected value takes precedence; Defender's field is used only
        // when it is null.
        bool? tamper = p.TamperProtected ?? p.Defender?.TamperProtected;
        // Every arm is Low severity; false gives manual steps only.
        return tamper switch
        {
            true => new("tamper", title,
                L.T("Açık: zararlı yazılımlar Defender'ın ayarlarını değiştiremez."),
                Severity.Low, true, SecurityFix.None, ThreatSettingsTarget),
            false => new("tamper", title,
                L.T("Kapalı: zararlı yazılımlar Defender'ın gerçek zamanlı korumasını ve diğer ayarlarını kapatabilir. Windows bu ayarı programların değiştirmesine izin vermez; yalnızca siz açabilirsiniz."),
                Severity.Low, false, SecurityFix.None, ThreatSettingsTarget,
                ManualSteps: L.T("Windows Güvenliği › Virüs ve tehdit koruması › Ayarları yönet'ten 'Kurcalama Koruması'nı açın.")),
            null => new("tamper", title, L.T("Durum okunamadı (Get-MpComputerStatus)."),
                Severity.Low, false, SecurityFix.None, ThreatSettingsTarget),
        };
    }

    private static SecurityCheck ControlledFolderAccess(SecurityProbe p)
    {
        string title = L.T("Denetimli klasör erişimi (fidye yazılımı koruması)");
        // Values 3 and 4 pass together with 1. Values 0 and 2 fail with ControlledFolderAccessOn,
        // which IsSafeToAutoApply does not include. Anything else, null included, is unreadable.
        return p.Extras?.ControlledFolderAccess switch
        {
            1 => new("controlled-folders", title,
                L.T("Açık: Belgeler, Resimler gibi korunan klasörlere yalnızca izin verilen uygulamalar yazabiliyor."),
                Severity.Low, true, SecurityFix.None, RansomwareTarget),
            3 or 4 => new("controlled-folders", title,
                L.T("Yalnızca disk değişikliklerini engelleme / denetleme kipinde."),
                Severity.Low, true, SecurityFix.None, RansomwareTarget),
            0 => new("controlled-folders", title,
                L.T("Kapalı (Windows'un varsayılanı). Açmak belgelerinizi fidye yazılımına karşı korur, ancak tanınmayan uygulamaların (bazı oyunlar, fotoğraf / video düzenleyiciler, yedekleme ve eşitleme araçları) Belgeler, Resimler ve Masaüstü'ne yazmasını engeller; engellenenlere Windows Güvenliği'nden tek tek izin vermeniz gerekir. Onarım Set-MpPreference -EnableControlledFolderAccess Enabled ile açar."),
                Severity.Low, false, SecurityFix.ControlledFolderAccessOn, RansomwareTarget, NeedsAdmin: false),
            2 => new("controlled-folders", title,
                L.T("Denetim kipinde: engellemiyor, yalnızca kaydediyor. Onarım engelleme kipine alır; tanınmayan uygulamaların korunan klasörlere yazması engellenir."),
                Severity.Low, false, SecurityFix.ControlledFolderAccessOn, RansomwareTarget, NeedsAdmin: false),
            _ => new("controlled-folders", title, L.T("Durum okunamadı (Get-MpPreference)."),
                Severity.Low, false, SecurityFix.None, RansomwareTarget),
        };
    }

    private static SecurityCheck MemoryIntegrity(SecurityProbe p)
    {
        string title = L.T("Bellek bütünlüğü (çekirdek yalıtımı)");

        // Order matters: a running HVCI passes whatever the configured value is, so an unset
        // registry value does not mark it off.
        if (p.Extras?.HvciRunning == true)
            return new("memory-integrity", title,
                L.T("Açık ve çalışıyor: çekirdeğe kötü amaçlı kod yüklenmesi sanallaştırma tabanlı güvenlikle engelleniyor."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        // Configured on, with running reported true or unknown, passes; true is already handled
        // above, so in practice this arm covers the unknown case.
        if (p.HvciEnabled is 1 && p.Extras?.HvciRunning != false)
            return new("memory-integrity", title,
                L.T("Açık."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        // Configured on but reported not running fails without a fix.
        if (p.HvciEnabled is 1 && p.Extras?.HvciRunning == false)
            return new("memory-integrity", title,
                L.T("Açık ama çalışmıyor: yeniden başlatma bekliyor olabilir ya da uyumsuz bir sürücü yüzünden Windows başlatmadı. Windows Güvenliği › Cihaz güvenliği › Çekirdek yalıtımı sayfası uyumsuz sürücüleri listeler."),
                Severity.Low, false, SecurityFix.None, CoreIsolationTarget);

        // Both sources unknown means unreadable.
        if (p.HvciEnabled is null && p.Extras?.HvciRunning is null)
            return new("memory-integrity", title,
                L.T("Durum okunamadı (Win32_DeviceGuard)."),
                Severity.Low, false, SecurityFix.None, CoreIsolationTarget);

        // Every remaining combination, such as HvciEnabled 0, or null with running false, counts
        // as off and offers MemoryIntegrityOn with a restart.
        return new("memory-integrity", title,
            L.T("Kapalı. Bellek bütünlüğü (HVCI) çekirdeği sanallaştırmayla korur. Açmak eski ya da imzasız sürücüleri (eski donanım, bazı oyunların hile önleyici korumaları, sanal aygıt sürücüleri) çalışmaz hâle getirebilir. Windows Güvenliği açmadan önce uyumsuz sürücüleri listelediği için 'Ayarları aç' ile oradan açmak en güvenlisidir. Onarım aynı anahtarı yazar (DeviceGuard\\Scenarios\\HypervisorEnforcedCodeIntegrity\\Enabled = 1)."),
            Severity.Low, false, SecurityFix.MemoryIntegrityOn, CoreIsolationTarget, RestartNeeded: true, NeedsAdmin: false);
    }

    private static SecurityCheck LsaProtection(SecurityProbe p)
    {
        string title = L.T("Yerel Güvenlik Yetkilisi (LSA) koruması");
        // RunAsPPL values 1 and 2 both count as configured; other values and null do not.
        bool configured = p.LsaRunAsPpl is 1 or 2;
        // Three-state value: whether LSASS actually started protected on this boot.
        bool? activeSinceBoot = p.Extras?.LsaPplSinceBoot;

        // Actual protection on this boot passes whatever the registry says.
        if (activeSinceBoot == true)
            return new("lsa-protection", title,
                L.T("Açık: LSASS korumalı süreç olarak çalışıyor; kimlik bilgisi çalan araçlar ona erişemez."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        // A configured value passes even if this boot did not start protected; the text then says
        // a restart turns it on.
        if (configured)
            return new("lsa-protection", title,
                activeSinceBoot == false
                    ? L.T("Açık (RunAsPPL ayarlı); bu açılışta korumalı başlatılmamış görünüyor, yeniden başlatınca etkinleşir.")
                    : L.T("Açık (RunAsPPL ayarlı)."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        string compat = L.T("Açmak LSASS'a yüklenen eski eklentileri (bazı akıllı kart / parmak izi sürücüleri, parola eşitleme ve kimlik doğrulama eklentileri, eski güvenlik yazılımları) engelleyebilir.");
        // A null Build compares false, so an unknown build takes the no-fix branch below. Example:
        // build 22631 is at least 22621 and gets LsaProtectionOn; build 19045 does not.
        if (p.Build >= Windows11_22H2Build)
            return new("lsa-protection", title,
                L.T("Kapalı ya da ayarlanmamış: LSASS korumasız çalışıyor, kimlik bilgisi çalan araçlar belleğini okuyabilir.")
                + " " + compat + " " +
                L.T("Onarım RunAsPPL = 2 yazar (UEFI kilidi olmadan, Windows Güvenliği › Çekirdek yalıtımı'ndaki anahtarla aynı; geri alınabilir)."),
                Severity.Low, false, SecurityFix.LsaProtectionOn, CoreIsolationTarget, RestartNeeded: true, NeedsAdmin: false);

        return new("lsa-protection", title,
            L.T("Kapalı ya da ayarlanmamış.") + " " + compat + " " +
            L.T("Bu Windows sürümünde kayıt defteriyle açmak UEFI'ye kilitlenir ve geri almak özel bir araç ister; Vallevan bu yüzden kendisi açmaz (kuruluşlarda Grup İlkesi ile yönetilir)."),
            Severity.Low, false, SecurityFix.None, CoreIsolationTarget);
    }

    private static SecurityCheck DriverBlocklist(SecurityProbe p)
    {
        string title = L.T("Savunmasız sürücü engelleme listesi");

        // An explicit 1 passes first.
        if (p.VulnerableDriverBlocklist == 1)
            return new("driver-blocklist", title,
                L.T("Açık: bilinen açıklı imzalı sürücülerin yüklenmesi engelleniyor."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        // A running HVCI also passes, even when the registry value is 0.
        if (p.Extras?.HvciRunning == true)
            return new("driver-blocklist", title,
                L.T("Bellek bütünlüğü açık olduğundan liste her zaman uygulanıyor."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        string compat = L.T("Açmak listedeki eski sürücüleri (bazı eski donanım araçları, overclock / fan denetim yazılımları, eski hile önleyici sürücüler) engelleyebilir.");
        // An explicit 0 fails with DriverBlocklistOn; it is reached only when HVCI is not reported
        // running.
        if (p.VulnerableDriverBlocklist == 0) // kullanıcı açıkça kapattı
            return new("driver-blocklist", title,
                L.T("Kapalı. Liste, saldırganların bilinen açıklı ama imzalı sürücülerle çekirdeğe girmesini engeller.") + " " + compat + " " +
                L.T("Onarım VulnerableDriverBlocklistEnable = 1 yazar."),
                Severity.Low, false, SecurityFix.DriverBlocklistOn, CoreIsolationTarget, RestartNeeded: true, NeedsAdmin: false);

        // An unset value on a build at or above 22H2 passes; a null build fails this test and
        // reaches the last branch.
        if (p.Build >= Windows11_22H2Build)
            return new("driver-blocklist", title,
                L.T("Ayarlanmamış: Windows 11 22H2 ve sonrasında varsayılan olarak açık."),
                Severity.Low, true, SecurityFix.None, CoreIsolationTarget);

        // Older or unknown builds with the value unset do not pass but get no fix.
        return new("driver-blocklist", title,
            L.T("Ayarlanmamış: bu Windows sürümünde liste yalnızca bellek bütünlüğü açıkken uygulanır."),
            Severity.Low, false, SecurityFix.None, CoreIsolationTarget);
    }

    /// <summary>Akıllı Uygulama Denetimi durumu (<see cref="SecurityProbe.SmartAppControl"/>: 1 açık, 2 değerlendirme, 0 kapalı).
    /// Yapı okunamazsa ya da 22H2'den eskiyse null döner.</summary>
    private static SecurityCheck? SmartAppControl(SecurityProbe p)
    {
        // Binds the build to b for the text below; a null build or one below 22621 returns null.
        if (p.Build is not { } b || b < Windows11_22H2Build) return null;

        string title = L.T("Akıllı Uygulama Denetimi");
        // Value 0 never gets a fix, and its wording depends on b: build 22631 is below 26220, so
        // the text says only a reset turns it back on, while 26220 or later points to Windows
        // Security. Any other value, null included, is unreadable.
        return p.SmartAppControl switch
        {
            1 => new("smart-app-control", title,
                L.T("Açık: güvenilmeyen ya da imzasız uygulamalar çalıştırılmadan engelleniyor."),
                Severity.Low, true, SecurityFix.None, AppBrowserTarget),
            2 => new("smart-app-control", title,
                L.T("Değerlendirme kipinde: Windows bu bilgisayarın kullanımına bakıp açıp açmayacağına kendisi karar verecek."),
                Severity.Low, true, SecurityFix.None, AppBrowserTarget),
            0 => new("smart-app-control", title,
                L.T("Kapalı. Açıkken tanınmayan ve imzasız uygulamaları engeller; bazı geliştirici araçları ve eski programlar çalışmayabilir.")
                + " " + (b < SmartAppControlReenableMinBuild
                    ? L.T($"Bu Windows sürümünde (yapı {b}) kapatılan Akıllı Uygulama Denetimi yalnızca Windows sıfırlanarak (temiz kurulum) yeniden açılabilir; yeni sürümler (yapı {SmartAppControlReenableMinBuild} ve sonrası) Windows Güvenliği'nden açmaya izin veriyor.")
                    : L.T("Bu Windows sürümünde Windows Güvenliği › Uygulama ve tarayıcı denetimi › Akıllı Uygulama Denetimi'nden yeniden açılabilir."))
                + " " + L.T("Vallevan bu ayarı değiştirmez."),
                Severity.Low, false, SecurityFix.None, AppBrowserTarget),
            _ => new("smart-app-control", title, L.T("Durum okunamadı."), Severity.Low, false, SecurityFix.None, AppBrowserTarget),
        };
    }

    /// <summary>Sürüm kimliği bir LTSC sürümünü (EnterpriseS / EnterpriseSN) gösteriyor mu.</summary>
    public static bool IsLtsc(string? editionId) => editionId is { } e &&
        (e.EndsWith("EnterpriseS", StringComparison.OrdinalIgnoreCase) ||
         e.EndsWith("EnterpriseSN", StringComparison.OrdinalIgnoreCase));

    /// <summary>Windows sürümünün destek durumunu denetler; yapı okunamazsa ya da sunucu sürümüyse null döner.</summary>
    private static SecurityCheck? WindowsVersion(SecurityProbe p)
    {
        // A null build skips the whole check.
        if (p.Build is not { } build)
            return null;

        // Sunucu sürümleri bu denetimin kapsamı dışında.
        if (p.ProductName?.Contains("Server", StringComparison.OrdinalIgnoreCase) == true)
            return null;

        string title = L.T("Windows sürümü");

        // Windows 11 builds go to Windows11Support with the probe's edition and Now; Windows 10
        // builds continue below.
        if (build >= Windows11MinBuild)
            return Windows11Support(build, p.EditionId, p.Now, "windows-version", title, "ms-settings:windowsupdate");

        // LTSC / LTSB sürümleri kendi destek tarihlerine kadar güncelleme alır.
        if (IsLtsc(p.EditionId))
            return new("windows-version", title,
                L.T($"Windows 10 LTSC / LTSB (yapı {build}): Uzun Süreli Hizmet Kanalı sürümleri 14 Ekim 2025'ten sonra da kendi destek tarihlerine kadar güvenlik güncellemesi alır."),
                Severity.Low, true, SecurityFix.None, "ms-settings:windowsupdate");

        // Readiness is evaluated only when upgrade data exists; a null verdict adds no hardware
        // text.
        var upgrade = p.Upgrade;
        var verdict = upgrade is null ? null : Windows11Readiness.Evaluate(upgrade);
        // Arms are tried in order: any blockers, with unknowns appended if there are any;
        // otherwise any unknowns; then null; and last the all-clear text.
        string prerequisiteDetail = verdict switch
        {
            { Blockers: { Count: > 0 } blockers } v => " " + L.T($"Windows 11'e yükseltmeyi engelleyenler: {string.Join("; ", blockers)}.") +
                (v.Unknown.Count > 0 ? " " + L.T($"Denetlenemeyenler: {string.Join(", ", v.Unknown)}.") : ""),
            { Unknown.Count: > 0 } v => " " + L.T($"Ölçülebilen donanım gereksinimleri karşılanıyor; denetlenemeyenler: {string.Join(", ", v.Unknown)} (Microsoft'un PC Sağlık Denetimi uygulaması kesin sonucu verir)."),
            null => "",
            _ => " " + L.T("Donanım Windows 11 gereksinimlerini karşılıyor görünüyor (TPM 2.0, UEFI, bellek, disk, işlemci)."),
        };

        // EsuLicensed has three states, true, false or null; only true lowers the severity to Low.
        bool esu = p.Extras?.EsuLicensed is true;
        bool blocked = verdict is { Blockers.Count: > 0 };
        // Each of the three ESU states picks its own sentence, and each begins with a space so it
        // can be inserted into the main text.
        string configInfo = esu ? " " + L.T("Etkin bir ESU (Genişletilmiş Güvenlik Güncellemeleri) lisansı bulundu: güvenlik güncellemeleri kayıt süresince gelmeye devam eder (bitiş tarihini Ayarlar › Windows Update gösterir).")
            : p.Extras?.EsuLicensed == false ? " " + L.T("Bu bilgisayarda etkin bir ESU lisansı bulunamadı; ancak Microsoft hesabıyla yapılan tüketici ESU kaydı her zaman lisans olarak görünmeyebilir, kayıtlıysanız Ayarlar › Windows Update bunu söyler.")
            : " " + L.T("ESU kaydı bu bilgisayarda denetlenemedi; kayıtlıysanız Ayarlar › Windows Update bunu söyler.");
        // Hint priority: a found ESU licence first, then blocked hardware, then the plain upgrade
        // advice.
        string hint = esu ? L.T("ESU süresince güncellemeler gelir; süre bitmeden Ayarlar › Windows Update'ten Windows 11'e yükseltin ya da desteklenen bir bilgisayar planlayın.")
            : blocked ? L.T("Bu donanım Windows 11'e yükseltilemiyor: Ayarlar › Windows Update'ten Genişletilmiş Güvenlik Güncellemeleri'ne (ESU) kaydolun ya da desteklenen bir bilgisayara geçin.")
            : L.T("Ayarlar › Windows Update'ten Windows 11'e yükseltin; donanım uygun değilse Genişletilmiş Güvenlik Güncellemeleri'ne (ESU) kaydolun.");

        // The Windows 10 entry never passes and never offers a fix.
        return new("windows-version", title,
            L.T($"Windows 10 (yapı {build}) desteği 14 Ekim 2025'te bitti; ESU'ya kayıtlı olmayan bilgisayarlar artık güvenlik güncellemesi almıyor.{configInfo}{prerequisiteDetail}"),
            esu ? Severity.Low : Severity.Medium, false, SecurityFix.None, "ms-settings:windowsupdate", ManualSteps: hint);
    }

    /// <summary>Sürüm kimliği LTSC dışındaki bir Enterprise / Education / IoT Enterprise sürümünü gösteriyor mu; bunlar için kurumsal destek tarihleri geçerlidir.</summary>
    public static bool IsEnterpriseOrEducation(string? editionId) => editionId is { } e &&
        !IsLtsc(e) &&
        (e.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase) ||
         e.StartsWith("Education", StringComparison.OrdinalIgnoreCase) ||
         e.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase));

    /// <summary>Windows 11 sürümünün destek bitiş tarihine göre durumu; bilinmeyen yapılar ve LTSC için yalnızca desteklendiği bildirilir.
    /// Bitiş tarihi geçmişse ya da 60 günden az kalmışsa uyarı verir.</summary>
    public static SecurityCheck Windows11Support(int build, string? editionId, DateTimeOffset now, string id, string title, string open)
    {
        // The default tuple has a null Name, which marks a build below every row. Example: build
        // 22650 matches 22000, 22621 and 22631, so 23H2 is returned; 26200 or any later build maps
        // to 25H2.
        var release = Windows11Releases.LastOrDefault(r => build >= r.Build);
        // LTSC editions and unmatched builds skip the date logic and pass.
        if (release.Name is null || IsLtsc(editionId))
            return new(id, title, L.T($"Windows 11 (yapı {build}) destekleniyor."),
                Severity.Low, true, SecurityFix.None, open);

        // Enterprise, Education and IoT Enterprise editions use the enterprise column; all others,
        // null included, use the consumer one.
        var end = IsEnterpriseOrEducation(editionId) ? release.EnterpriseEnd : release.HomeEnd;
        // Uses the local calendar date of the given time, so time of day does not affect the
        // comparison.
        var today = DateOnly.FromDateTime(now.LocalDateTime);
        string latest = Windows11Releases[^1].Name;
        string hint = L.T("Ayarlar › Windows Update › Güncellemeleri denetle; Windows 11'in yeni sürümü (özellik güncellemesi) orada sunulur. Sunulmuyorsa donanım ya da kurumsal ilke engelliyor olabilir.");

        // Past the end date the entry is Medium and can be acknowledged for
        // SecureBootCertsAcknowledgeDays days.
        if (today > end)
            return new(id, title,
                L.T($"Windows 11 {release.Name} (yapı {build}) desteği {end:d MMMM yyyy} tarihinde bitti; bu sürüm artık güvenlik güncellemesi almıyor. En yeni sürüm {latest}."),
                Severity.Medium, false, SecurityFix.None, open, AcknowledgeForDays: SecureBootCertsAcknowledgeDays, ManualSteps: hint);

        // Whole days left. Example: an end date 45 days after today gives 45, which is within 60
        // and warns; on the end day itself the value is 0 and still warns.
        int days = end.DayNumber - today.DayNumber;
        if (days <= 60)
            return new(id, title,
                L.T($"Windows 11 {release.Name} (yapı {build}) desteği {end:d MMMM yyyy} tarihinde bitiyor ({days} gün kaldı). Bitmeden yeni sürüme geçin."),
                Severity.Low, false, SecurityFix.None, open, AcknowledgeForDays: SecureBootCertsAcknowledgeDays, ManualSteps: hint);

        // More than 60 days left passes and shows the end date.
        return new(id, title,
            L.T($"Windows 11 {release.Name} (yapı {build}) destekleniyor ({end:d MMMM yyyy} tarihine kadar)."),
            Severity.Low, true, SecurityFix.None, open);
    }

    /// <summary>
    /// Does not read the probe; the reminder can be acknowledged for RebootAcknowledgeDays days.
    /// </summary>
    private static SecurityCheck RebootPending() => new("reboot", L.T("Bekleyen yeniden başlatma"),
        L.T("Kurulmuş güncellemelerin tamamlanması için yeniden başlatma bekleniyor; güvenlik düzeltmeleri o zamana kadar tam etkin değildir."),
        Severity.Low, false, SecurityFix.None, "ms-settings:windowsupdate",
        ManualSteps: L.T("Bilgisayarı yeniden başlatın (Başlat › Güç › Yeniden başlat)."),
        AcknowledgeForDays: RebootAcknowledgeDays);
}
