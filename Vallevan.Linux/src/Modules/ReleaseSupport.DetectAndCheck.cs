/*
 * Decides whether the installed Linux release still gets security updates and turns that into a
 * severity-rated check. Identify maps parsed os-release fields to a ReleaseKey. DetectAsync uses
 * that key to get end-of-support dates from ubuntu-distro-info or debian-distro-info, falls back
 * to the BuiltIn table, and on Ubuntu near the standard end asks the pro tool whether esm-infra is
 * enabled. Check then turns the resulting ReleaseSupportInfo into a SecurityCheck: High once
 * support has ended, Medium within WarnDays, Info otherwise. The static tables are read-only and
 * shared by all calls.
 */
using System.Globalization;
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Yüklü dağıtım sürümü destek aşamasında mı — security-support-ending.
/// ID/VERSION_ID okunur; sürüm ~60 gün kala SecurityWarning verir (30 gün ertelenir), standart destek + aileye uygun
/// uzun destek (Ubuntu Pro ESM / Debian LTS) bir arada sürüyorsa yalnız okunakla geçilir, bittiyse High.
/// Ubuntu'da takvim ubuntu-distro-info ile, Debian'da debian-distro-info ile alınır; araç/erişim yoksa
/// yerleşik tarih tablosu kullanılır. İkisinde de yoksa test atlanır.
/// </summary>
public static class ReleaseSupport
{
    /// <summary>Uyarı penceresi (gün).</summary>
    public const int WarnDays = 60;

    /// <summary>Uyarı ertelemesi (gün).</summary>
    public const int AcknowledgeDays = 30;

    /// <summary>
    /// IDs with no end of life; Identify tests these before the family switch, so they get a
    /// rolling key and never reach any calendar lookup.
    /// </summary>
    private static readonly string[] RollingIds =
        ["opensuse-tumbleweed", "opensuse-slowroll", "arch", "archarm", "endeavouros", "manjaro", "gentoo", "void", "cachyos", "garuda"];

    /// <summary>
    /// Aile ve seriye göre yerleşik destek takvimi; araç ya da erişim yoksa buradan okunur.
    /// </summary>
    private static readonly Dictionary<(string Family, string Series), (DateOnly StandardEnd, DateOnly? ExtendedEnd)> BuiltIn = new()
    {
        [("ubuntu", "xenial")] = (new(2021, 4, 30), new DateOnly(2026, 4, 23)),
        [("ubuntu", "bionic")] = (new(2023, 5, 31), new DateOnly(2028, 4, 26)),
        [("ubuntu", "focal")] = (new(2025, 5, 29), new DateOnly(2030, 4, 23)),
        [("ubuntu", "jammy")] = (new(2027, 6, 1), new DateOnly(2032, 4, 21)),
        [("ubuntu", "mantic")] = (new(2024, 7, 11), null),
        [("ubuntu", "noble")] = (new(2029, 5, 31), new DateOnly(2034, 4, 25)),
        [("ubuntu", "oracular")] = (new(2025, 7, 10), null),
        [("ubuntu", "plucky")] = (new(2026, 1, 15), null),
        [("ubuntu", "questing")] = (new(2026, 7, 9), null),
        [("ubuntu", "resolute")] = (new(2031, 5, 29), new DateOnly(2036, 4, 23)),
        [("ubuntu", "stonking")] = (new(2027, 7, 15), null),
        [("debian", "buster")] = (new(2022, 9, 10), new DateOnly(2024, 6, 30)),
        [("debian", "bullseye")] = (new(2024, 8, 14), new DateOnly(2026, 8, 31)),
        [("debian", "bookworm")] = (new(2026, 7, 11), new DateOnly(2028, 6, 30)),
        [("debian", "trixie")] = (new(2028, 8, 9), new DateOnly(2030, 6, 30)),
        [("linuxmint", "20")] = (new(2025, 4, 30), null),
        [("linuxmint", "21")] = (new(2027, 4, 30), null),
        [("linuxmint", "22")] = (new(2029, 4, 30), null),
        [("linuxmint", "23")] = (new(2031, 4, 30), null),
        [("fedora", "39")] = (new(2024, 11, 26), null),
        [("fedora", "40")] = (new(2025, 5, 13), null),
        [("fedora", "41")] = (new(2025, 12, 15), null),
        [("fedora", "42")] = (new(2026, 5, 13), null),
        [("fedora", "43")] = (new(2026, 12, 9), null),
        [("fedora", "44")] = (new(2027, 5, 19), null),
        [("opensuse-leap", "15.5")] = (new(2024, 12, 31), null),
        [("opensuse-leap", "15.6")] = (new(2026, 4, 30), null),
        [("opensuse-leap", "16.0")] = (new(2027, 10, 31), null),
    };

    private static DateOnly D(int y, int m, int d) => new(y, m, d);

    /// <summary>os-release ayrıştırılmış hâlini 'seri' kimliğine çevirir.</summary>
    public static ReleaseKey? Identify(IReadOnlyDictionary<string, string> os)
    {
        // A missing ID becomes an empty string, which matches no rolling ID and no case, so
        // Identify returns null and the check is skipped.
        var id = os.GetValueOrDefault("ID")?.Trim().ToLowerInvariant() ?? "";
        // Without PRETTY_NAME the name is NAME (or the ID) plus VERSION_ID, e.g. "Fedora Linux"
        // and "40" give "Fedora Linux 40". The Trim drops the trailing space when VERSION_ID is
        // missing.
        var name = os.GetValueOrDefault("PRETTY_NAME") is { Length: > 0 } p
            ? p
            : ((os.GetValueOrDefault("NAME") ?? id) + " " + os.GetValueOrDefault("VERSION_ID")).Trim();
        // An empty VERSION_CODENAME is treated the same as a missing one, so the Ubuntu fallback
        // below still applies.
        var codeName = os.GetValueOrDefault("VERSION_CODENAME") is { Length: > 0 } c ? c.ToLowerInvariant() : (string?)null;
        var versionId = os.GetValueOrDefault("VERSION_ID");
        if (RollingIds.Contains(id)) return new ReleaseKey(id, null, name, true);
        switch (id)
        {
            case "ubuntu":
                // Ubuntu falls back to UBUNTU_CODENAME; with neither codename there is no series
                // to look up, so null is returned.
                codeName ??= os.GetValueOrDefault("UBUNTU_CODENAME")?.ToLowerInvariant();
                return codeName is null ? null : new ReleaseKey("ubuntu", codeName, name, false);
            case "debian":
                // Debian with no VERSION_ID is marked rolling, so a null codename does no harm
                // here because rolling keys are never looked up by series.
                if (string.IsNullOrEmpty(versionId)) return new ReleaseKey("debian", codeName, name, true); // Debian Testing
                return codeName is null ? null : new ReleaseKey("debian", codeName, name, false);
            case "linuxmint":
                var debianCode = os.GetValueOrDefault("DEBIAN_CODENAME");
                // A Mint release that reports DEBIAN_CODENAME is keyed as Debian, so it gets the
                // Debian calendar, LTS handling and Debian upgrade steps.
                if (debianCode is { Length: > 0 }) return new ReleaseKey("debian", debianCode.ToLowerInvariant(), name, false);
                // Only the major number is kept, so "22.1" and "22.2" both map to the
                // ("linuxmint", "22") table row.
                var series = versionId?.Split('.')[0]; // "22.1" -> 22
                return series is { Length: > 0 } ? new ReleaseKey("linuxmint", series, name, false) : null;
            case "fedora":
                // Fedora needs an all-digit VERSION_ID to match table keys such as "40"; any other
                // value gives null.
                return versionId is { Length: > 0 } v && v.All(char.IsDigit) ? new ReleaseKey("fedora", versionId, name, false) : null;
            case "opensuse-leap":
                // Leap keeps the full version string because its table keys include the minor
                // part, e.g. "15.6".
                return versionId is { Length: > 0 } ? new ReleaseKey("opensuse-leap", versionId, name, false) : null;
        }
        return null;
    }

    // ---- Destek takvimi (istemci yeniden derlenmeden takvime uyar) ----

    /// <summary>ubuntu-distro-info / debian-distro-info --days=... çıktısından tarih: ilk satır çıplak sayı olmalı, değilse null.</summary>
    public static DateOnly? ParseDistroInfoDays(string output, DateOnly today)
    {
        // Only the first line of the trimmed output counts. "45" gives today plus 45 days, and
        // "-10" (the leading sign is allowed) gives ten days ago. Any non-numeric text, such as an
        // error message, gives null.
        var first = output.Trim().Split('\n')[0].Trim();
        return int.TryParse(first, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var days) ? today.AddDays(days) : null;
    }

    /// <summary>'pro status --format json': bağlı mı, esm-infra / esm-apps hangisi açık.</summary>
    public static (bool Attached, bool EsmInfra, bool EsmApps) ParseProStatus(string json)
    {
        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into (false, false,
            // false).
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a literal JSON true counts as attached; a string or number value is treated as
            // not attached.
            var attached = root.TryGetProperty("attached", out var a) && a.ValueKind == JsonValueKind.True;
            var esmInfra = false; var esmApps = false;
            if (root.TryGetProperty("services", out var services) && services.ValueKind == JsonValueKind.Array)
                foreach (var s in services.EnumerateArray())
                {
                    // If name or status is not a JSON string, GetString throws
                    // InvalidOperationException, which is also caught below. A service without a
                    // status counts as not enabled.
                    var name = s.TryGetProperty("name", out var n) ? n.GetString() : null;
                    var enabled = s.TryGetProperty("status", out var st) && st.GetString() == "enabled";
                    // If a service name appears more than once, the last entry wins.
                    if (name == "esm-infra") esmInfra = enabled;
                    else if (name == "esm-apps") esmApps = enabled;
                }
            return (attached, esmInfra, esmApps);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return (false, false, false); }
    }

    /// <summary>
    /// Denetçinin kullandığı çözücü: <paramref name="osReleaseText"/> verilmezse /etc/os-release okunur
    /// (testler sahte metinle çalıştırır); sonra ubuntu-distro-info / debian-distro-info denenir — o
    /// araç / erişim yoksa yerleşik tablo; ikisinde de yoksa null (atla). Ubuntu'da standart destek ~60 günden yakınsa
    /// ve pro aracı varsa ESM bilgisi de alınır.
    /// </summary>
    public static async Task<ReleaseSupportInfo?> DetectAsync(CommandRunner commands, DateOnly today, CancellationToken ct, string? osReleaseText = null)
    {
        var key = Identify(LinuxSystemInfoProvider.ParseOsRelease(osReleaseText));
        if (key is null) return null;
        if (key.Rolling) return new ReleaseSupportInfo { Family = key.Family, DisplayName = key.DisplayName, Rolling = true };

        DateOnly? standardEnd = null;
        DateOnly? extendedEnd = null;
        string? source = null;

        // Only Ubuntu and Debian have a calendar tool; every other family goes straight to the
        // built-in table.
        var tool = key.Family switch { "ubuntu" => "ubuntu-distro-info", "debian" => "debian-distro-info", _ => null };
        if (tool is not null && CommandRunner.IsAvailable(tool))
        {
            // The same day is passed as --date and used as the base in ParseDistroInfoDays, so the
            // day offset the tool prints turns into the correct absolute date.
            var dateArg = "--date=" + today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var std = await commands.RunAsync(tool, [$"--series={key.Series}", dateArg, "--days=eol"], ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            var stdTime = std.Success ? ParseDistroInfoDays(std.StdOut, today) : null;
            standardEnd = stdTime;
            if (stdTime is not null)
            {
                // The extended query runs only after the standard date succeeded. Ubuntu asks for
                // eol-esm and Debian for eol-lts. If this query fails, extendedEnd stays null and
                // the table is not consulted, because standardEnd is already set.
                var ext = await commands.RunAsync(tool, [$"--series={key.Series}", dateArg, key.Family == "ubuntu" ? "--days=eol-esm" : "--days=eol-lts"], ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                var extTime = ext.Success ? ParseDistroInfoDays(ext.StdOut, today) : null;
                extendedEnd = extTime;
                source = "distro-info";
            }
        }

        // The table is used only when the tool gave no standard date; it then supplies both dates
        // and the source label.
        if (standardEnd is null && BuiltInDates(key) is { } builtIn) { standardEnd = builtIn.StandardEnd; extendedEnd = builtIn.ExtendedEnd; source = "yerleşik tablo"; }
        // With no date from either source the release is unknown, and Check skips it when given
        // null.
        if (standardEnd is null) return null;

        var extendedActive = false;
        if (key.Family == "debian")
        {
            // For Debian, any known LTS end date counts as active LTS support.
            extendedActive = extendedEnd is not null; // Debian LTS destek aracı almıyor; sürüm LTS'te mi, tablo/takvim diyor
        }
        else if (key.Family == "ubuntu" && extendedEnd is not null && standardEnd is { } stdDate
            && stdDate.DayNumber - today.DayNumber <= WarnDays && CommandRunner.IsAvailable("pro"))
        {
            // pro is only run when ESM has a date and the standard end is at most WarnDays away or
            // already past (negative). At 200 days away it is not called and Check works from the
            // standard date.
            var pro = await commands.RunAsync("pro", ["status", "--format", "json"], ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // The run's success is not checked; output that does not parse yields all false, so
            // ESM is treated as inactive.
            extendedActive = ParseProStatus(pro.StdOut).EsmInfra; // Ubuntu'da esm-infra açık mı
        }

        // ExtendedName is set whenever an extended date is known, even when ExtendedActive is
        // false; Check only shows it when extended support is counted.
        return new ReleaseSupportInfo
        {
            Family = key.Family,
            DisplayName = key.DisplayName,
            StandardEnd = standardEnd,
            ExtendedEnd = extendedEnd,
            Source = source,
            ExtendedName = extendedEnd is null ? null : key.Family == "ubuntu" ? "Ubuntu Pro ESM" : "Debian LTS",
            ExtendedActive = extendedActive,
        };
    }

    /// <summary>Yerleşik tablodaki standart ve uzun destek bitiş tarihleri; seri tabloda yoksa null.</summary>
    public static (DateOnly StandardEnd, DateOnly? ExtendedEnd)? BuiltInDates(ReleaseKey key) =>
        key.Series is { } series && BuiltIn.TryGetValue((key.Family, series), out var dates) ? dates : null;

    public static SecurityCheck? Check(ReleaseSupportInfo? info, DateOnly today)
    {
        // Rolling releases return before this point, so their info has no dates and is handled
        // separately below.
        if (info is null) return null; // bilinmeyen dağıtımlar ve takvimi bulunamayan sürümler atlanır
        var category = L.T("Güncellemeler");
        if (info.Rolling)
        {
            return new("release", category, L.T($"{info.DisplayName}: sürekli güncellenen dağıtım"),
                L.T("Sürüm sonu yok; güncellemeleri düzenli kurdukça güvenlik desteği sürer."), Severity.Info);
        }
        // Handles info that has no standard date at all; it reports Info and never High.
        if (info.StandardEnd is not { } std)
        {
            // Takvim bilinmiyorsa korkutmadan dağıtımın sitesine yönlendirilir.
            return new("release", category, L.T($"{info.DisplayName}: destek süresi bilinmiyor"), L.T(
                "Bu sürümün destek takvimi bulunamadı; dağıtımınızın sitesinden bakın."), Severity.Info);
        }

        // Extended support counts only if it is active and ends after the standard date; otherwise
        // the standard date is the end. Example: standard end 30 days ago, active ESM ending 900
        // days ahead gives days = 900 and the Info result further down.
        var extended = info.ExtendedActive && info.ExtendedEnd is { } extEnd && extEnd > std;
        var eol = extended ? info.ExtendedEnd!.Value : std;
        var days = eol.DayNumber - today.DayNumber;
        var extNote = extended
            ? " " + (std < today
                ? L.T($"({info.ExtendedName} ile; standart destek {std:dd.MM.yyyy} tarihinde bitti)")
                : L.T($"({info.ExtendedName} ile; standart destek {std:dd.MM.yyyy} tarihinde bitiyor)"))
            : "";

        // A negative day count means support has ended: High severity, with upgrade steps and a
        // 30-day acknowledgement.
        if (days < 0)
        {
            return new("release", category, L.T("Bu sürüm artık güvenlik güncellemesi almıyor"),
                L.T($"{info.DisplayName} için güvenlik desteği {eol:dd.MM.yyyy} tarihinde bitti{extNote}. Yeni bulunan açıklar bu sürümde kapatılmıyor; desteklenen bir sürüme yükseltin."),
                Severity.High)
            { ManualSteps = UpgradeSteps(info.Family), AcknowledgeForDays = AcknowledgeDays };
        }
        // From 0 to 60 days inclusive gives Medium severity. For example, 45 days gives the "45
        // gün sonra" title and 0 gives the "bugün" title.
        if (days <= WarnDays)
        {
            var when = days == 0 ? L.T("Güvenlik desteği bugün bitiyor") : L.T($"Güvenlik desteği {days} gün sonra bitiyor");
            return new("release", category, when, L.T($"{info.DisplayName} için güvenlik desteği {eol:dd.MM.yyyy} tarihinde bitiyor{extNote}. Ondan sonra açıklar kapatılmaz; şimdiden yükseltmeyi planlayın."),
                Severity.Medium)
            { ManualSteps = UpgradeSteps(info.Family), AcknowledgeForDays = AcknowledgeDays };
        }
        // Reached only when more than WarnDays remain, so ending standard support while ESM or LTS
        // is active is reported as Info.
        if (extended && std < today) // ESM/LTS aktifken standart desteğin bitmesi alarm değildir — okunak
        {
            return new("release", category, L.T($"{info.DisplayName}: güvenlik desteği sürüyor"),
                L.T($"Standart destek {std:dd.MM.yyyy} tarihinde bitti; güvenlik güncellemeleri {info.ExtendedName} ile " +
                    $"{eol:dd.MM.yyyy} tarihine kadar geliyor."), Severity.Info);
        }
        // All remaining cases have more than WarnDays left, with the extended note appended when
        // extended support applies.
        return new("release", category, L.T($"{info.DisplayName}: güvenlik desteği sürüyor"),
            L.T($"Güvenlik güncellemeleri {eol:dd.MM.yyyy} tarihine kadar geliyor{extNote}."), Severity.Info);
    }

    /// <summary>Aileye göre elle yapılacaklar. Komutlar genel tarif — denetçi yükseltmeyi kendisi YAPMAZ.</summary>
    public static string UpgradeSteps(string family) => family switch
    {
        "ubuntu" => L.T("Önce yedek alın, sonra Yazılım ve Güncellemeler'den ya da terminalde 'sudo do-release-upgrade' ile desteklenen bir sürüme yükseltin."),
        "linuxmint" => L.T("Önce Timeshift ile yedek alın, sonra Mint'in yükseltme aracıyla (Güncelleme Yöneticisi › Düzenle ya da 'mintupgrade') yeni sürüme geçin."),
        "debian" => L.T("Önce yedek alın, sonra Debian sürüm notlarındaki adımlarla (depo adını yeni sürümle değiştirip 'sudo apt full-upgrade') yeni sürüme geçin."),
        "fedora" => L.T("Önce yedek alın, sonra GNOME Yazılım'dan ya da 'sudo dnf system-upgrade download --releasever=<yeni sürüm>' ve 'sudo dnf system-upgrade reboot' ile yükseltin."),
        "opensuse-leap" => L.T("Önce yedek alın, sonra 'sudo zypper --releasever=<yeni sürüm> dup' ile yeni Leap sürümüne yükseltin."),
        _ => L.T("Önce yedek alın, sonra dağıtımınızın desteklenen bir sürümüne yükseltin.")
    };
}
