/*
 * Builds the catalog of browser and Windows trace groups. Six Chromium browsers are tried, and
 * each profile found under an existing browser gets cache, history, cookie and saved-login groups.
 * Firefox profile names are gathered from both the local and roaming Profiles roots and get cache,
 * places, cookie and form-history groups. Recent shortcuts and jump lists are always added, while
 * activity history and notifications are added only when their folders exist. Group ids follow
 * "key:slug:kind", so browsers that share a process name still get distinct ids.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Platform;
using L = Vallevan.Core.Localization.L;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Tarayıcı izi sınıfının tarayıcı kurallarından ayrık saf mantığı: Chromium
/// tarayıcıları, profil klasörleri, Firefox etiketleme ve izlerin birleştirilmiş
/// statik listesi.
/// </summary>
public static class PrivacyCatalog
{
    /// <summary>Bildirim geçmişi grubunun kimliği.</summary>
    public const string NotificationsId = "notifications";

    /// <summary>Desteklenen Chromium tarayıcıları (Opera GX dâhil).</summary>
    public static IReadOnlyList<ChromiumBrowser> ChromiumBrowsers(KnownFolders f)
    {
        var local = f.LocalAppData;
        var roaming = f.RoamingAppData;

        // Opera and Opera GX keep profile data under roaming but cache under local, and both use
        // process name "opera", so IdKey "opera-gx" keeps their ids apart. A false
        // HasProfileSubdirectories means the root itself is the only profile.
        return
        [
            new("Google Chrome", "chrome", Path.Combine(local, "Google", "Chrome", "User Data"), Path.Combine(local, "Google", "Chrome", "User Data"), true),
            new("Microsoft Edge", "msedge", Path.Combine(local, "Microsoft", "Edge", "User Data"), Path.Combine(local, "Microsoft", "Edge", "User Data"), true),
            new("Brave", "brave", Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"), Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"), true),
            new("Vivaldi", "vivaldi", Path.Combine(local, "Vivaldi", "User Data"), Path.Combine(local, "Vivaldi", "User Data"), true),
            new("Opera", "opera", Path.Combine(roaming, "Opera Software", "Opera Stable"), Path.Combine(local, "Opera Software", "Opera Stable"), false),
            new("Opera GX", "opera", Path.Combine(roaming, "Opera Software", "Opera GX Stable"), Path.Combine(local, "Opera Software", "Opera GX Stable"), false, IdKey: "opera-gx"),
        ];
    }

    /// <summary>
    /// Bir Chromium <c>User Data</c> klasöründeki profilleri bulur: "Default" ve "Profile N".
    /// Ada göre, büyük/küçük harfe duyarsız sıralanır.
    /// </summary>
    public static IReadOnlyList<string> ChromiumProfiles(string userData) =>
        [.. DirectoryWalker.TopLevelDirectories(userData)
            .Where(d => d.Name.Equals("Default", StringComparison.OrdinalIgnoreCase) || d.Name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];

    /// <summary>Tarayıcı izlerinin birleştirilmiş listesi.</summary>
    public static IReadOnlyList<PrivacyFileGroup> Build(KnownFolders f)
    {
        var groups = new List<PrivacyFileGroup>();

        foreach (var browser in ChromiumBrowsers(f))
        {
            // A browser is skipped only when neither root exists; if just one exists, groups for
            // both roots are still built.
            if (!Directory.Exists(browser.ProfileRoot) && !Directory.Exists(browser.CacheRoot))
                continue;

            // Browsers without profile folders get a single empty-string profile, which the next
            // lines read as "use the roots directly". A multi-profile browser with no "Default" or
            // "Profile N" folder yields an empty list and adds no groups.
            IReadOnlyList<string> profiles = browser.HasProfileSubdirectories ? ChromiumProfiles(browser.ProfileRoot) : [""];
            foreach (var profile in profiles)
            {
                var profileDir = profile.Length == 0 ? browser.ProfileRoot : Path.Combine(browser.ProfileRoot, profile);
                var cacheDir = profile.Length == 0 ? browser.CacheRoot : Path.Combine(browser.CacheRoot, profile);
                // A suffix appears only when there are several profiles: Chrome with "Default" and
                // "Profile 1" gives labels ending in " — Profile 1", but a lone "Default" gets
                // none.
                var suffix = profile.Length == 0 || profiles.Count == 1 ? "" : profile;
                var suffixLabel = suffix.Length == 0 ? "" : " — " + suffix;
                // "Profile 1" becomes slug "profile-1", giving id "chrome:profile-1:cache"; the
                // root-only Opera GX profile gives "opera-gx:default:cache".
                var slug = profile.Length == 0 ? "default" : profile.Replace(' ', '-').ToLowerInvariant();
                var stem = $"{browser.Key}:{slug}";

                // Cache is the only Chromium group that passes true after its sources, and the
                // only one built from cacheDir, which differs from profileDir for Opera. A
                // one-argument source names a whole folder; two arguments give a folder and a name
                // or pattern inside it.
                groups.Add(new($"{stem}:cache", browser.Name, L.T("Önbellek") + suffixLabel, L.T("Sayfa, betik ve grafik önbellekleri. Yer açar; siteler bir sonraki ziyarette yeniden indirir."),
                [
                    new(Path.Combine(cacheDir, "Cache")),
                    new(Path.Combine(cacheDir, "Code Cache")),
                    new(Path.Combine(cacheDir, "GPUCache")),
                ], true, browser.ProcessName, suffix));
                groups.Add(new($"{stem}:history", browser.Name, L.T("Geçmiş") + suffixLabel, L.T("Ziyaret edilen sayfaların listesi silinir; yer imleri ve parolalar kalır."),
                [
                    new(profileDir, "History"),
                    new(profileDir, "History-journal"),
                ], false, browser.ProcessName, suffix));
                // Cookies are listed both at the profile root and under Network, so either
                // location is covered.
                groups.Add(new($"{stem}:cookies", browser.Name, L.T("Çerezler") + suffixLabel, L.T("Siteler sizi unutur: açık oturumlar kapanır, her sitede yeniden oturum açmanız gerekir."),
                [
                    new(profileDir, "Cookies"),
                    new(profileDir, "Cookies-journal"),
                    new(Path.Combine(profileDir, "Network"), "Cookies"),
                    new(Path.Combine(profileDir, "Network"), "Cookies-journal"),
                ], false, browser.ProcessName, suffix));
                // Saved logins cannot be recovered once deleted, which is why the description
                // warns to choose them deliberately.
                groups.Add(new($"{stem}:logins", browser.Name, L.T("Kayıtlı oturum açma verileri") + suffixLabel, L.T("Tarayıcıda kayıtlı parolalar ve oturum açma bilgileri silinir ve geri gelmez. Yalnızca bilinçli olarak seçin."),
                [
                    new(profileDir, "Login Data"),
                    new(profileDir, "Login Data-journal"),
                ], false, browser.ProcessName, suffix));
            }
        }

        var firefoxLocal = Path.Combine(f.LocalAppData, "Mozilla", "Firefox", "Profiles");
        var firefoxRoaming = Path.Combine(f.RoamingAppData, "Mozilla", "Firefox", "Profiles");
        // Names from both roots are merged case-insensitively and sorted, so a profile present in
        // only one root still appears once.
        var ffProfiles = DirectoryWalker.TopLevelDirectories(firefoxLocal)
            .Select(d => d.Name)
            .Concat(DirectoryWalker.TopLevelDirectories(firefoxRoaming).Select(d => d.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var profile in ffProfiles)
        {
            // As with Chromium, the label suffix is added only when more than one Firefox profile
            // exists.
            var suffix = ffProfiles.Count == 1 ? "" : profile;
            var suffixLabel = suffix.Length == 0 ? "" : " — " + suffix;
            // Unlike Chromium, the Firefox slug is the folder name lowercased with no character
            // replacement.
            var slug = profile.ToLowerInvariant();
            // History, cookies and forms come from the roaming profile, while the cache group
            // below points into the local root.
            var profileDir = Path.Combine(firefoxRoaming, profile);

            groups.Add(new($"firefox:{slug}:cache", "Mozilla Firefox", L.T("Önbellek") + suffixLabel, L.T("Sayfa ve grafik önbelleği (cache2). Yer açar; siteler yeniden indirir."),
                [new(Path.Combine(firefoxLocal, profile, "cache2"))], true, "firefox", suffix));
            // places.sqlite holds bookmarks as well as history, so this group removes both, as its
            // description warns.
            groups.Add(new($"firefox:{slug}:history", "Mozilla Firefox", L.T("Geçmiş ve yer imleri veritabanı (places.sqlite)") + suffixLabel, L.T("places.sqlite geçmişle birlikte yer imlerini de tutar; silinirse yer imleri de gider. Yalnızca geçmişi silmek için Firefox'un kendi aracını kullanın."),
                [
                    new(profileDir, "places.sqlite"),
                    new(profileDir, "places.sqlite-wal"),
                ], false, "firefox", suffix));
            groups.Add(new($"firefox:{slug}:cookies", "Mozilla Firefox", L.T("Çerezler") + suffixLabel, L.T("Siteler sizi unutur; açık oturumlar kapanır."),
                [
                    new(profileDir, "cookies.sqlite"),
                    new(profileDir, "cookies.sqlite-wal"),
                ], false, "firefox", suffix));
            groups.Add(new($"firefox:{slug}:forms", "Mozilla Firefox", L.T("Form geçmişi") + suffixLabel, L.T("Form alanlarına yazdıklarınızın otomatik tamamlama listesi."),
                [new(profileDir, "formhistory.sqlite")], false, "firefox", suffix));
        }

        // Only .lnk shortcuts in the Recent folder are matched; like the caches, this group passes
        // true.
        groups.Add(new("recent", L.T("Windows izleri"), L.T("Son kullanılan dosyalar (kısayollar)"), L.T("Başlat ve Gezgin'deki 'Son kullanılanlar' listesini oluşturan kısayollar. Dosyaların kendisine dokunulmaz."),
            [new(f.Recent, "*.lnk")], true));

        // Jump lists are removed as whole folders, pinned items included.
        groups.Add(new("jumplists", L.T("Windows izleri"), L.T("Atlama listeleri"), L.T("Görev çubuğu ve Başlat atlama listeleri (AutomaticDestinations / CustomDestinations). Sabitlenmiş öğeler de silinir."),
        [
            new(Path.Combine(f.Recent, "AutomaticDestinations")),
            new(Path.Combine(f.Recent, "CustomDestinations")),
        ], false));

        // Windows Zaman Çizelgesi'nin (etkinlik geçmişi) ActivitiesCache.db dosyaları.
        // Dosyalar "%LocalAppData%\ConnectedDevicesPlatform\<hesap kimliği>" altındadır, hesap başına
        // bir klasör vardır. Klasör yoksa kayıt eklenmez.
        var activityHistoryFolders = DirectoryWalker.TopLevelDirectories(Path.Combine(f.LocalAppData, "ConnectedDevicesPlatform"))
            .Select(d => d.FullName)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (activityHistoryFolders.Count > 0)
        {
            // One source is added per account folder, and the trailing star also matches names
            // that extend the database name.
            groups.Add(new("activity-history", L.T("Windows izleri"), L.T("Etkinlik geçmişi (Zaman Çizelgesi)"), L.T("Windows'un açılan belge ve uygulama etkinliklerini tuttuğu ActivitiesCache.db veritabanı. Silinirse geçmiş boşalır, Windows yeniden oluşturur. Toplamayı kapatmak için: Ayarlar > Gizlilik > Etkinlik geçmişi."),
                [.. activityHistoryFolders.Select(d => new JunkSource(d, "ActivitiesCache.db*"))], false));
        }

        // Bildirim Merkezi'nin gösterilen bildirimleri tuttuğu veritabanı. Silinirse bildirim
        // geçmişi boşalır, Windows dosyayı yeniden oluşturur. Klasör yoksa kayıt eklenmez.
        var notificationsDb = Path.Combine(f.LocalAppData, "Microsoft", "Windows", "Notifications");
        if (Directory.Exists(notificationsDb))
        {
            // The id comes from the public NotificationsId constant, so other code can find this
            // group without repeating the literal.
            groups.Add(new(NotificationsId, L.T("Windows izleri"), L.T("Bildirim geçmişi"), L.T("Bildirim Merkezi'nin gösterilen bildirimleri tuttuğu wpndatabase.db veritabanı. Silinirse bildirim geçmişi boşalır, Windows dosyayı yeniden oluşturur; bildirim ayarları kalır. Dosya oturum boyunca açık tutulduğundan silme genellikle 'kilitli' diye başarısız olur: önce Onarım Araçları › 'Explorer'ı yeniden başlat' çalıştırın ya da oturumu kapatıp açtıktan hemen sonra deneyin."),
            [new(notificationsDb, "wpndatabase.db*")], false));
        }

        // The order is Chromium browsers as declared with their profiles sorted, then Firefox
        // profiles, then the Windows groups.
        return groups;
    }
}
