/*
 * Builds the ordered list of cleanup group specifications from a context that supplies known
 * folders, settings, the Steam library paths, directory listing and directory-existence checks.
 * Build adds the fixed Windows groups first, then the application caches found by enumerating
 * roaming AppData, then VS Code and Spotify, one group per Steam library, and finally the
 * developer caches when the setting allows them. ApplicationCaches walks the roaming folders in
 * case-insensitive order, skipping dot-folders and a fixed set of names. AddApp turns a product
 * into a group only when at least one Electron cache subfolder exists, and a shared set of ids
 * stops the same id from being added twice. The two-argument Build overload wraps
 * JunkCatalogContext.Real around the folders and settings.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Settings;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// The junk catalog: cleanup groups over well-known Windows locations, kept as data so that the set
/// is easy to review.  Every folder is an existing Windows or application location; nothing is guessed.
/// </summary>
public static class JunkCatalog
{
    /// <summary>
    /// Serves as the crash-system group's MinAgeDays and appears twice in its description text, so
    /// changing it changes both the filter and the wording.
    /// </summary>
    public const int CrashDumpKeepDays = 7;

    /// <summary>Locations-only build (tests, and every caller without the host's scan).</summary>
    public static IReadOnlyList<JunkGroupSpec> Build(KnownFolders f, VallevanSettings settings) =>
        Build(JunkCatalogContext.Real(f, settings));

    /// <summary>
    /// Pure composition from the context.  App caches ENUMERATE %APPDATA%; the rest depend only on
    /// well-known locations, the Steam libraries passed in and settings.
    /// </summary>
    public static IReadOnlyList<JunkGroupSpec> Build(JunkCatalogContext ctx)
    {
        // Copied into locals because nearly every group below combines paths from these folders.
        KnownFolders f = ctx.Folders;
        // Read for the temp age here and for the developer-cache switch near the end of Build.
        VallevanSettings settings = ctx.Settings;
        // A negative setting is clamped to zero, so -3 becomes 0 while 30 stays 30. The same value
        // is both the MinAgeDays of the two temp groups and the number quoted in their
        // descriptions.
        int age = Math.Max(0, settings.TempFileAgeDays);
        // Shared by the thumbcache and iconcache groups, which point at the same folder and differ
        // only in their file pattern.
        string thumbDir = Path.Combine(f.LocalAppData,
            "Microsoft", "Windows", "Explorer");
        // List order is the order groups appear in the result. The fixed groups come first.
        // Recycle-bin is the only group here with no sources, and windows-old is marked
        // JunkKind.InfoOnly. The CBS, thumbcache and iconcache groups narrow their folder with a
        // file pattern.
        List<JunkGroupSpec> groups = new()
        {
            new JunkGroupSpec(
                "user-temp", L.T("Geçici dosyalar"), L.T("Kullanıcı geçici dosyaları"),
                L.T($"{f.Temp} altındaki {age} günden eski dosyalar. Programlar geçici dosyalarını burada bırakır; eskiler güvenle silinir, kullanımda olanlar atlanır."),
                new[] { new JunkSource(f.Temp) }, true, false,
                MinAgeDays: age),
            new JunkGroupSpec(
                "windows-temp", L.T("Geçici dosyalar"), L.T("Windows geçici dosyaları"),
                L.T($"{Path.Combine(f.SystemRoot, "Temp")} altındaki {age} günden eski dosyalar (sistem ve kurulum programlarının geçici alanı)."),
                new JunkSource[] { new(Path.Combine(f.SystemRoot, "Temp")) },
                true, true, MinAgeDays: age),

            new JunkGroupSpec(
                "wu-download", "Windows Update", L.T("Güncelleme indirme önbelleği"),
                L.T("İndirilip kurulmuş güncelleme paketleri (SoftwareDistribution\\Download). Gerekirse Windows Update yeniden indirir."),
                new JunkSource[] { new(Path.Combine(f.SystemRoot, "SoftwareDistribution", "Download")) },
                true, true),
            new JunkGroupSpec(
                "do-cache", "Windows Update", L.T("Teslim İyileştirme önbelleği"),
                L.T("Diğer cihazlarla paylaşılan güncelleme parçaları. Silmek zararsızdır; yerel ağdaki cihazlar parçaları yeniden indirir."),
                new JunkSource[] { new(Path.Combine(f.SystemRoot, "SoftwareDistribution", "DeliveryOptimization")) },
                false, true),
            new JunkGroupSpec(
                "update-logs", L.T("Windows günlükleri"), L.T("Windows Update ve DISM günlükleri"),
                L.T("Logs\\WindowsUpdate ve Logs\\DISM altındaki eski günlük dosyaları. Yalnızca bir güncelleme sorununu incelerken gerekir; yenileri kendiliğinden oluşur."),
                new JunkSource[] { new(Path.Combine(f.WindowsLogs, "WindowsUpdate")), new(Path.Combine(f.WindowsLogs, "DISM")) },
                true, true),
            new JunkGroupSpec(
                "cbs-logs", L.T("Windows günlükleri"), L.T("CBS günlükleri"),
                L.T("Logs\\CBS altındaki *.log dosyaları (bileşen servisi ve sfc günlükleri). sfc sonucunu incelemek için gerekebilir; kullanımdaki CBS.log kilitliyse atlanır."),
                new[] { new JunkSource(Path.Combine(f.WindowsLogs, "CBS"), "*.log") },
                false, true, null, JunkKind.Files, false),
            new JunkGroupSpec(
                "thumbcache", L.T("Gezgin önbellekleri"), L.T("Küçük resim önbelleği"),
                L.T("Gezgin'in resim ve video küçük resimleri (thumbcache_*.db). Yeniden üretilir; Gezgin açıkken kilitli olanlar atlanır."),
                new[] { new JunkSource(thumbDir, "thumbcache_*.db") },
                true, false, null, JunkKind.Files, false),
            new JunkGroupSpec(
                "iconcache", L.T("Gezgin önbellekleri"), L.T("Simge önbelleği"),
                L.T("Gezgin'in simge önbelleği (iconcache_*.db). Yeniden üretilir; Gezgin açıkken kilitli olanlar atlanır ve bildirilir."),
                new[] { new JunkSource(thumbDir, "iconcache_*.db") },
                true, false, null, JunkKind.Files, false),
            new JunkGroupSpec(
                "inetcache", L.T("Gezgin önbellekleri"), L.T("INetCache (Internet geçici dosyaları)"),
                L.T("Eski Internet Explorer / WebView bileşenlerinin ve Office'in web önbelleği."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "Microsoft", "Windows", "INetCache")) },
                true, false),

            new JunkGroupSpec(
                "crash-user", L.T("Çökme dökümleri ve hata raporları"), L.T("Uygulama çökme dökümleri"),
                L.T("Çöken programların bellek dökümleri (CrashDumps). Bir sorunu geliştiriciyle incelemiyorsanız gerekmez."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "CrashDumps")) },
                true, false),
            new JunkGroupSpec(
                "crash-system", L.T("Çökme dökümleri ve hata raporları"), L.T("Sistem çökme dökümleri"),
                L.T($"{CrashDumpKeepDays} günden eski mavi ekran dökümleri (Minidump ve MEMORY.DMP). Son {CrashDumpKeepDays} günün dökümleri tutulur: yeni bir çökmeyi incelemek için gerekebilir; tarihleri ve hata kodları Araçlar › Çökme ve Açılış Geçmişi'nde. Büyük olabilir."),
                new JunkSource[] { new(Path.Combine(f.SystemRoot, "Minidump")),
                    new(f.SystemRoot, "MEMORY.DMP") },
                true, true, MinAgeDays: CrashDumpKeepDays),
            new JunkGroupSpec(
                "wer-user", L.T("Çökme dökümleri ve hata raporları"),
                L.T("Windows Hata Bildirimi (kullanıcı)"),
                L.T("Microsoft'a gönderilmek üzere biriken hata raporları."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "Microsoft", "Windows", "WER")) },
                true, false),
            new JunkGroupSpec(
                "wer-system", L.T("Çökme dökümleri ve hata raporları"),
                L.T("Windows Hata Bildirimi (sistem kuyruğu)"),
                L.T("Sistem genelindeki hata raporu kuyruğu (ProgramData\\...\\WER\\ReportQueue)."),
                new JunkSource[] { new(Path.Combine(f.ProgramData, "Microsoft", "Windows", "WER", "ReportQueue")) },
                true, true),
            new JunkGroupSpec(
                "shader-cache", L.T("Grafik önbellekleri"), L.T("DirectX gölgelendirici önbellekleri"),
                L.T("Oyunların ve sürücülerin derlenmiş gölgelendiricileri (D3DSCache, NVIDIA DXCache, AMD DxCache). Silinirse yeniden derlenir; ilk açılışlar biraz yavaşlar."),
                new JunkSource[]
                {
                    new(Path.Combine(f.LocalAppData, "D3DSCache")),
                    new(Path.Combine(f.LocalAppData, "NVIDIA", "DXCache")),
                    new(Path.Combine(f.LocalAppData, "AMD", "DxCache"))
                },
                false, false),
            new JunkGroupSpec(
                "installer-patchcache", "Windows Installer", L.T("Windows Installer yama önbelleği ($PatchCache$)"),
                L.T("Kurulu MSI programlarının yama dosyalarının kopyaları. Silinirse bazı programların onarımı ya da güncellemesi özgün kurulum dosyasını isteyebilir; yer sıkışıksa silinebilir."),
                new JunkSource[] { new(Path.Combine(f.SystemRoot, "Installer", "$PatchCache$")) },
                false, true),

            new JunkGroupSpec(
                "windows-old", L.T("Önceki Windows kurulumu"), "Windows.old",
                L.T("Önceki Windows sürümünün dosyaları. Vallevan silmez: yükseltmeden sonraki 10 gün içinde geri dönmek için gerekir; süre geçtiyse Disk Temizleme (cleanmgr, 'Önceki Windows yüklemeleri') ile güvenle kaldırılır."),
                new JunkSource[] { new(f.WindowsOld) },
                false, false, Kind: JunkKind.InfoOnly),
            new JunkGroupSpec(
                "recycle-bin", L.T("Geri Dönüşüm Kutusu"), L.T("Geri Dönüşüm Kutusu"), L.T("Silinen dosyalar burada bekler; boşaltılınca geri alınamaz."),
                System.Array.Empty<JunkSource>(), true, false,
                Kind: JunkKind.RecycleBin)
        };

        // Inserted after the fixed groups and before VS Code. Enumerated ids all start with
        // "app-cache:", so they cannot clash with the literal ids above.
        groups.AddRange(ApplicationCaches(ctx));

        // VS Code's cache folders: "Code" is skipped by the roaming enumeration and gets its own,
        // longer list here.
        string code = Path.Combine(f.RoamingAppData, "Code");
        // All six subfolders become sources whether or not they exist, because this path does no
        // DirectoryExists check, unlike AddApp. Each is its own JunkSource under the roaming Code
        // folder.
        groups.Add(new JunkGroupSpec(
            "vscode-cache", L.T("Uygulama önbellekleri"), L.T("Visual Studio Code önbelleği"),
            L.T("Cache, CachedData, CachedExtensionVSIXs, Code Cache, GPUCache ve logs klasörleri. Ayarlar ve eklentiler kalır; VS Code kapalıyken temizleyin."),
            new[] { "Cache", "CachedData", "CachedExtensionVSIXs", "Code Cache", "GPUCache", "logs" }
                .Select(n => new JunkSource(Path.Combine(code, n))).ToList(),
            true, false));

        // Spotify: Storage is the stream cache, Data the web cache.
        string spotify = Path.Combine(f.LocalAppData, "Spotify");
        // Both Spotify subfolders are added unconditionally, with no existence check, as two
        // separate sources.
        groups.Add(new JunkGroupSpec(
            "spotify-cache", L.T("Uygulama önbellekleri"), L.T("Spotify önbelleği"),
            L.T("Storage ve Data klasörleri: akış önbelleği ve web önbelleği. Çevrimdışı dinlemek için indirilen parçalar da buradadır; silinirse yeniden indirilir. Spotify kapalıyken temizleyin."),
            new JunkSource[] { new(Path.Combine(spotify, "Storage")), new(Path.Combine(spotify, "Data")) },
            true, false));

        // The Steam libraries the host read (passed in, never re-read here).  Only the shader caches.
        for (int i = 0; i < ctx.SteamLibraries.Count; i++)
        {
            // With zero libraries the loop adds nothing; with several, each library gets its own
            // group.
            string library = ctx.SteamLibraries[i];
            // The id carries the list index, giving "steam-shadercache:0", "steam-shadercache:1"
            // and so on, so ids stay unique even if two library paths share a name. The label
            // includes the library path only when there is more than one library. For example, two
            // libraries give two labels, each with its path, while one library gives the plain
            // label.
            groups.Add(new JunkGroupSpec(
                $"steam-shadercache:{i}", L.T("Grafik önbellekleri"),
                ctx.SteamLibraries.Count == 1 ? L.T("Steam gölgelendirici önbelleği") : L.T($"Steam gölgelendirici önbelleği ({library})"),
                L.T($"{SteamLocator.ShaderCache(library)}: oyunların derlenmiş gölgelendiricileri. Silinirse Steam yeniden indirir ya da oyun ilk açılışta yeniden derler (kısa takılmalar)."),
                new[] { new JunkSource(SteamLocator.ShaderCache(library)) },
                false, false));
        }

        // When IncludeDeveloperCaches is false, none of the five developer groups below is added.
        if (settings.IncludeDeveloperCaches)
        {
            // Points at the v3-cache folder under NuGet in local AppData.
            groups.Add(new JunkGroupSpec(
                "nuget-http", L.T("Geliştirici önbellekleri"), L.T("NuGet HTTP önbelleği"),
                L.T("Paket kaynaklarından inen meta veriler (v3-cache). Gerektiğinde yeniden indirilir."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "NuGet", "v3-cache")) },
                true, false));
            // Lives under the user profile rather than AppData, so it is built from f.UserProfile.
            groups.Add(new JunkGroupSpec(
                "nuget-packages", L.T("Geliştirici önbellekleri"), L.T("NuGet paket önbelleği (~/.nuget/packages)"),
                L.T("İndirilmiş paketlerin tamamı. Silinirse projeler bir sonraki geri yüklemede yeniden indirir; büyük olabilir."),
                new JunkSource[] { new(Path.Combine(f.UserProfile, ".nuget", "packages")) },
                false, false));
            // A single source, the npm-cache folder in local AppData.
            groups.Add(new JunkGroupSpec(
                "npm-cache", L.T("Geliştirici önbellekleri"), L.T("npm önbelleği"),
                L.T("npm'nin indirdiği paket arşivleri. Gerektiğinde yeniden indirilir."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "npm-cache")) },
                true, false));
            // Points at pip\cache under local AppData.
            groups.Add(new JunkGroupSpec(
                "pip-cache", L.T("Geliştirici önbellekleri"), L.T("pip önbelleği"),
                L.T("Python paketlerinin indirme önbelleği."),
                new JunkSource[] { new(Path.Combine(f.LocalAppData, "pip", "cache")) },
                true, false));
            // Like the NuGet packages group, this is rooted in the user profile.
            groups.Add(new JunkGroupSpec(
                "gradle-caches", L.T("Geliştirici önbellekleri"), L.T("Gradle önbelleği (~/.gradle/caches)"),
                L.T("Android/Java projelerinin bağımlılık ve derleme önbelleği. Silinirse ilk derleme çok uzar."),
                new JunkSource[] { new(Path.Combine(f.UserProfile, ".gradle", "caches")) },
                false, false));
        }
        // The mutable list is returned through the IReadOnlyList<JunkGroupSpec> return type.
        return groups;
    }

    /// <summary>
    /// Application caches found by enumerating %APPDATA%: every Electron-family product follows the same
    /// folder layout, and the folder's presence IS the evidence. The skipped roaming roots yield no group;
    /// classic Teams' caches under Microsoft\Teams (roaming and local) are added explicitly.
    /// </summary>
    public static IReadOnlyList<JunkGroupSpec> ApplicationCaches(JunkCatalogContext ctx)
    {
        // Roaming AppData is both the folder that is enumerated and the base of the Teams roaming
        // root.
        KnownFolders f = ctx.Folders;
        // Filled by AddApp, which appends only groups that have at least one existing cache
        // folder.
        List<JunkGroupSpec> result = new();
        // Shared by every AddApp call in this method, so the first call for a given id wins. The
        // comparer is case-insensitive, although the enumerated ids are already lowercased.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Sorting makes the group order independent of the order the listing returns. For example,
        // "slack" and "Discord" come out as Discord, then slack.
        foreach (string dir in ctx.ListDirectories(f.RoamingAppData).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            // The folder name alone is what gets filtered, forms the id and becomes the label.
            string name = WinPath.FileName(dir);
            // The skip set uses a case-insensitive comparer, so "microsoft" is skipped just like
            // "Microsoft". Names starting with a dot are also skipped.
            if (name.Length == 0 || name.StartsWith('.') || SkippedRoamingFolders.Contains(name))
            {
                // A skipped folder produces no group and adds no id to the seen set.
                continue;
            }
            // The id is lowercased invariantly while the label keeps the folder's casing apart
            // from its first letter. For example, "slack" gives the id "app-cache:slack" and the
            // label "Slack".
            AddApp(result, seen, ctx, "app-cache:" + name.ToLowerInvariant(),
                DisplayName(name), new[] { dir });
        }
        // Runs after the enumeration with two roots, roaming then local. If a roaming folder named
        // "Teams" was already enumerated, it has claimed "app-cache:teams", and this call returns
        // without adding anything.
        AddApp(result, seen, ctx, "app-cache:teams", L.T("Microsoft Teams (klasik)"),
            new[] { Path.Combine(f.RoamingAppData, "Microsoft", "Teams"), Path.Combine(f.LocalAppData, "Microsoft", "Teams") });
        // Holds only the products that had at least one existing Electron cache subfolder.
        return result;
    }

    /// <summary>
    /// Checks every root against every name in ElectronCacheFolders and emits at most one group,
    /// which covers all the matches.
    /// </summary>
    private static void AddApp(List<JunkGroupSpec> result, HashSet<string> seen, JunkCatalogContext ctx,
        string id, string displayName, IReadOnlyList<string> roots)
    {
        // The id is recorded before any folder is checked, so it stays claimed even when this call
        // ends up adding no group.
        if (!seen.Add(id))
        {
            // A later call with an id that is already claimed is ignored completely, including its
            // roots.
            return; // a group with this id was already added
        }
        // Gets one source per existing root-and-cache pair.
        List<JunkSource> sources = new();
        // Keeps the distinct cache names in first-seen order, and is used only in the description.
        List<string> names = new();
        // Roots are checked in the order given, so for Teams the roaming matches come before the
        // local ones.
        foreach (string root in roots)
        {
            // A cache name missing under one root can still match under another root.
            foreach (string cache in ElectronCacheFolders)
            {
                // Builds each candidate path as root plus cache name.
                string path = Path.Combine(root, cache);
                // Existence is checked through the context's file abstraction rather than the disk
                // directly.
                if (!ctx.Files.DirectoryExists(path))
                {
                    // A missing subfolder adds neither a source nor a name.
                    continue;
                }
                // Every existing pair becomes its own source, so Cache present in both Teams roots
                // gives two sources.
                sources.Add(new JunkSource(path));
                // Removes duplicate names across roots. In the Teams example above, "Cache"
                // appears only once in the description.
                if (!names.Contains(cache))
                {
                    // Appended in the order the names were first found.
                    names.Add(cache);
                }
            }
        }
        // A product folder with none of the cache subfolders yields no group.
        if (sources.Count == 0)
        {
            // Its id stays in the seen set even though no group was added.
            return;
        }
        // The description names only roots[0], even when some sources came from later roots. The
        // folder list is the deduplicated names joined with ", ".
        result.Add(new JunkGroupSpec(
            id, L.T("Uygulama önbellekleri"), L.T($"{displayName} önbelleği"),
            L.T($"{roots[0]} altındaki {string.Join(", ", names)} klasörleri. Uygulama kapalıyken temizlenmesi en iyisidir; açılışta yeniden oluşturulur, ayarlar ve oturumlar kalır."),
            sources, true, false));
    }

    /// <summary>"microsoft edge" -> "Microsoft edge"; first letter, the rest untouched.</summary>
    public static string DisplayName(string folderName) =>
        folderName.Length == 0 ? folderName : char.ToUpperInvariant(folderName[0]) + folderName[1..];

    /// <summary>
    /// The cache folders an Electron-family application keeps under %APPDATA%\&lt;product&gt;:
    /// Cache, Code Cache, GPUCache, DawnCache, DawnGraphiteCache, DawnWebGPUCache.
    /// Only these subfolders are touched, and only for products that own them: a product folder
    /// without one yields no group.
    /// </summary>
    public static readonly string[] ElectronCacheFolders =
        { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };

    /// <summary>
    /// Roaming folders the ENUMERATION never turns into an application group: the roots Windows (and its
    /// components) own, VS Code (listed on its own), and the browser profile stores.
    /// </summary>
    private static readonly HashSet<string> SkippedRoamingFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Code", "Mozilla", "Google", "Opera Software", "BraveSoftware", "Vivaldi",
        "Adobe", "Apple Computer"
    };
}
