/*
 * Simulates a disk scanner with a fixed sample tree, so design and demo screens show believable
 * sizes and names. ScanAsync picks a spec tree for the requested root and builds DiskMapNode
 * folders from it with Fill, recording each folder's content kind. It then collects the hundred
 * largest generated files and plays twelve delayed progress reports before returning. The result
 * and kinds are kept in _last, so ListFilesAsync only answers after a scan and regenerates the
 * same sample names and sizes from the stored folder totals.
 */
using Vallevan.Core.DiskMap;

namespace Vallevan.App.Design;

/// <summary>
/// Sahte disk: tasarım ve tanıtım için sabit bir örnek klasör ağacı ve dosyalar üretir; gerçek diske dokunmaz.
/// </summary>
internal sealed class DesignDiskMapScanner : IDiskMapScanner
{
    /// <summary>
    /// Fixed home path: SpecFor compares scan roots against it, and KnownFiles keys, Rules and
    /// subpath lookup all build on it.
    /// </summary>
    public const string Home = "/home/deniz";
    /// <summary>
    /// Binary units: GiB values in the specs and in KnownFiles are multiplied by GB, so 1.5 becomes
    /// 1,610,612,736 bytes.
    /// </summary>
    private const long MB = 1024L * 1024, GB = 1024L * MB;
    /// <summary>
    /// Known files count toward this cap. When a folder claims more files than it allows, FilesOf
    /// spreads only three quarters of the leftover bytes, so ListFilesAsync still reports some
    /// bytes as not listed.
    /// </summary>
    private const int FilesPerFolder = 200;     // bir klasör için üretilen en fazla dosya sayısı

    /// <summary>
    /// Selects the sample name pattern in SampleName. Other means the folder has no kind of its
    /// own, so Fill gives it the parent's kind instead.
    /// </summary>
    private enum Content { Other, Episodes, Videos, Photos, Screenshots, Music, Games, Packages, Documents, Cache, Downloads, Backups }

    /// <summary>Şablonda tek tek yazılan dosyalar (klasör |ad|boyut GiB|gün). Bunlar her zaman önce gelir.</summary>
    private static readonly Dictionary<string, (string Name, double Gb, int Days)[]> KnownFiles = new()
    {
        [$"{Home}/{DesignFolders.Videos}"] =
        [
            (Vallevan.Core.Localization.L.T("Yüzüklerin Efendisi - Genişletilmiş Sürüm.mkv"), 14.2, 400),
            (Vallevan.Core.Localization.L.T("Düğün videosu 2022.mp4"), 6.3, 900),
            (Vallevan.Core.Localization.L.T("Belgesel - Kapadokya 4K.mkv"), 3.8, 120),
            (Vallevan.Core.Localization.L.T("Doğum günü.mov"), 1.1, 30),
        ],
        [$"{Home}/{DesignFolders.Downloads}"] =
        [
            ("Win11_24H2_Turkish_x64.iso", 6.1, 31),
            ("ubuntu-24.04.1-desktop-amd64.iso", 5.8, 60),
            ("DaVinci_Resolve_19_Linux.zip", 2.9, 45),
            ("android-studio-2024.2.1-linux.tar.gz", 1.2, 90),
        ],
        [$"{Home}/{Projects}/{AiProject}/{Models}"] =
        [
            ("llama-3.1-8b-instruct-q8_0.gguf", 7.95, 70),
            ("sdxl-base-1.0.safetensors", 3.9, 150),
            ("whisper-large-v3.bin", 2.9, 200),
        ],
        [$"{Home}/.local/share/Trash/files"] =
        [
            (Vallevan.Core.Localization.L.T("eski-sanal-makine.qcow2"), 0.6, 14),
        ],
        ["/"] =
        [
            ("swap.img", 4.0, 20),
        ],
        [$"/mnt/veri/{Backups}"] =
        [
            (Vallevan.Core.Localization.L.T("Dizüstü tam yedek 2025.tar.zst"), 412, 210),
            (Vallevan.Core.Localization.L.T("Telefon yedeği 2024.zip"), 96, 320),
        ],
    };

    /// <summary>
    /// Localized folder names, evaluated on every access. HomeSpec, DataSpec and the KnownFiles
    /// keys must produce the same strings, or known files are not found by full path.
    /// </summary>
    private static string Projects => Vallevan.Core.Localization.L.T("Projeler");
    private static string AiProject => Vallevan.Core.Localization.L.T("yapay-zeka");
    private static string Models => Vallevan.Core.Localization.L.T("modeller");
    private static string Backups => Vallevan.Core.Localization.L.T("Yedekler");

    /// <summary>
    /// Builds new rules on each access from the home path, the six standard user folders under it
    /// and the app's own data folder paired with a display label.
    /// </summary>
    public static ProtectedPathRules Rules => ProtectedPathRules.ForLinux(Home,
        new[]
        {
            $"{Home}/{DesignFolders.Desktop}", $"{Home}/{DesignFolders.Documents}", $"{Home}/{DesignFolders.Downloads}",
            $"{Home}/{DesignFolders.Music}", $"{Home}/{DesignFolders.Pictures}", $"{Home}/{DesignFolders.Videos}",
        },
        new[] { ($"{Home}/.local/share/vallevan", Vallevan.Core.Localization.L.T("Vallevan'ın kendi klasörü")) });

    /// <summary>
    /// One folder of the sample tree. OwnGb and Files describe only the files directly inside it,
    /// and children add their own. Unreadable folders get no size and are reported as problems.
    /// </summary>
    private sealed record Spec(string Name, double OwnGb, int Files, Spec[] Children, bool Unreadable = false, Content Kind = Content.Other);

    private static Spec S(string name, double ownGb, int files, params Spec[] children) => new(name, ownGb, files, children);
    private static Spec S(Content kind, string name, double ownGb, int files, params Spec[] children) => new(name, ownGb, files, children, Kind: kind);
    /// <summary>
    /// Unreadable leaf: zero size and no children, so Fill stops at it.
    /// </summary>
    private static Spec U(string name) => new(name, 0, 0, Array.Empty<Spec>(), Unreadable: true);

    /// <summary>
    /// Home tree under the given root name. Typed folders pass their kind down, so the year folders
    /// under Pictures produce photo names and the games under common produce pak file names.
    /// </summary>
    private static Spec HomeSpec(string name = "deniz") => S(name, 0.03, 25,
        S(Content.Videos, DesignFolders.Videos, 26.4, 31,
            S(Content.Episodes, Vallevan.Core.Localization.L.T("Diziler"), 0, 0, S(Vallevan.Core.Localization.L.F("Sezon {0}", 1), 8.6, 10), S(Vallevan.Core.Localization.L.F("Sezon {0}", 2), 9.1, 10)),
            S(Vallevan.Core.Localization.L.T("Tatil 2024"), 6.8, 48),
            S(Vallevan.Core.Localization.L.T("Ekran kayıtları"), 1.2, 23)),
        S(".local", 0, 0,
            S("share", 0.05, 20,
                S("Steam", 0.2, 40,
                    S("steamapps", 0.1, 12,
                        S(Content.Games, "common", 0, 0, S("Counter-Strike 2", 31.5, 5200), S("Hades", 11.2, 820), S("Stardew Valley", 0.6, 400)),
                        S(Content.Cache, "shadercache", 1.4, 300))),
                S("flatpak", 2.2, 9100),
                S("Trash", 0, 0, S("files", 0.8, 12), S("info", 0.0001, 12)),
                S("vallevan", 0.01, 3))),
        S(Content.Downloads, DesignFolders.Downloads, 16.2, 1204,
            S(Vallevan.Core.Localization.L.T("eski"), 2.1, 180), S("Telegram Desktop", 0.9, 512)),
        S(Projects, 0, 0,
            S(AiProject, 0.3, 90, S(Models, 14.9, 12)),
            S(Vallevan.Core.Localization.L.T("web-sitesi"), 0.4, 380, S(Content.Packages, "node_modules", 1.9, 42_000)),
            S("vallevan", 0.05, 30, S("desktop", 0.6, 2100), S("android", 1.1, 3800))),
        S(Content.Photos, DesignFolders.Pictures, 0.4, 120,
            S("2023", 3.1, 2100), S("2024", 4.2, 2800),
            S(Content.Screenshots, Vallevan.Core.Localization.L.T("Ekran görüntüleri"), 0.6, 900)),
        S(Content.Documents, DesignFolders.Documents, 0.8, 310,
            S(Vallevan.Core.Localization.L.T("İş"), 1.2, 1340, S(Vallevan.Core.Localization.L.T("Sunumlar"), 0.9, 60)),
            S(Vallevan.Core.Localization.L.T("Tez"), 1.2, 240), S(Vallevan.Core.Localization.L.T("Faturalar"), 0.3, 180)),
        S(Content.Music, DesignFolders.Music, 3.2, 640),
        S(Content.Cache, ".cache", 0.01, 10,
            S("google-chrome", 1.2, 5400), S("JetBrains", 0.7, 2100), S("pip", 0.8, 700), S("thumbnails", 0.4, 9000)),
        S(".nuget", 0, 0, S("packages", 2.3, 31_000)),
        S("snap", 0, 0, S("firefox", 0.7, 400), S("spotify", 0.4, 200)),
        S(".config", 0.02, 50, S("Code", 0.5, 800), S("google-chrome", 0.4, 900)));

    /// <summary>
    /// Root filesystem tree. Its own 4 GiB equals the swap.img entry in KnownFiles, so the three
    /// files it claims leave no bytes for samples and only swap.img is listed.
    /// </summary>
    private static Spec SystemSpec() => S("/", 4, 3,
        S("usr", 0.001, 4,
            S("lib", 0.1, 800, S("x86_64-linux-gnu", 2.1, 9000), S("jvm", 0.6, 700), S("python3", 0.4, 6000), S("firefox", 0.3, 120)),
            S("share", 0.2, 900, S("icons", 0.4, 21_000), S("fonts", 0.3, 800), S("locale", 0.3, 9000), S("doc", 0.2, 4000)),
            S("bin", 0.9, 2100), S("libexec", 0.3, 400), S("src", 0.2, 3000)),
        S("var", 0, 0,
            S("lib", 0.01, 40, U("docker"), S("flatpak", 2.2, 9100), S("snapd", 1.5, 60), S("apt", 0.2, 30)),
            S("log", 0.1, 60, S("journal", 1.0, 40)),
            S(Content.Cache, "cache", 0, 0, S("apt", 0.8, 143), U("private"))),
        S("opt", 0, 0, S("google", 0.4, 300), U("containerd")),
        S("boot", 0.3, 8),
        S("etc", 0.02, 2400),
        U("root"),
        S("snap", 0.001, 12));

    /// <summary>
    /// Data drive tree. The backups folder claims 508 GiB and 2 files, which is exactly its two
    /// known files (412 + 96), so FilesOf adds no samples there.
    /// </summary>
    private static Spec DataSpec() => S("veri", 0, 0,
        S(Content.Backups, Backups, 508, 2, S(Vallevan.Core.Localization.L.T("Eski telefon"), 64, 8200), S(Content.Photos, Vallevan.Core.Localization.L.T("Fotoğraflar (kopya)"), 248, 41_000)),
        S(Content.Videos, Vallevan.Core.Localization.L.T("Filmler"), 460, 212),
        S(Vallevan.Core.Localization.L.T("Oyunlar"), 0, 0, S(Content.Games, "SteamLibrary", 280, 36_000)),
        S(Content.Photos, Vallevan.Core.Localization.L.T("Fotoğraf arşivi"), 2, 40, S("2019", 34, 6100), S("2020", 29, 5400), S("2021", 41, 7200), S("2022", 38, 6600), S("2023", 44, 7400)));

    public async Task<DiskMapResult> ScanAsync(string root, IProgress<DiskScanProgress>? progress, CancellationToken ct)
    {
        // Drops a trailing slash so '/home/deniz/' matches the same cases and keys as
        // '/home/deniz'; '/' itself stays intact.
        var path = root.Length > 1 ? root.TrimEnd('/') : root;
        var (spec, unreadable) = SpecFor(path);
        var node = DiskMapNode.CreateRoot(path);
        var problems = new List<string>();
        var kinds = new Dictionary<string, Content>(StringComparer.Ordinal);
        // The walk starts from Other, so top-level folders without a kind stay Other. problems
        // gathers the unreadable folders hit during Fill, separate from the unreadable list
        // SpecFor chose.
        Fill(node, spec, Content.Other, kinds, problems);
        // The elapsed time is a fixed value, not measured.
        var result = new DiskMapResult(node, Largest(node, kinds), problems, unreadable, TimeSpan.FromMilliseconds(4200));

        // aşamaları klasörler sırasıyla ilerlet
        var folders = Descendants(result.Root).Select(n => n.FullPath).ToList();
        // Twelve steps of 90 ms, each reporting i/12 of the final totals. At step 12 the index
        // count*12/12 is clamped to the last folder of the pre-order walk. Cancellation surfaces
        // as an exception from Task.Delay.
        for (var i = 1; i <= 12; i++)
        {
            await Task.Delay(90, ct);
            var at = folders[Math.Min(folders.Count - 1, folders.Count * i / 12)];
            progress?.Report(new DiskScanProgress(result.TotalFiles * i / 12, result.TotalBytes * i / 12, result.TotalFolders * i / 12, at));
        }
        // Stored only after the progress loop, so a cancelled scan leaves the previous result in
        // place.
        _last = (result, kinds);
        return result;
    }

    /// <summary>Tarama üretince boyutları hesaplanmış kalıyor; orada saklayıp dosya listesini oradan veriyoruz.</summary>
    private (DiskMapResult Result, Dictionary<string, Content> Kinds)? _last;

    public async Task<DiskMapFolderFiles> ListFilesAsync(string folder, int max, CancellationToken ct)
    {
        await Task.Delay(120, ct);
        // Returns Empty when no scan has finished yet, when the folder is not in the last scanned
        // tree, or when the folder holds no own files.
        if (_last is not ({ } result, { } kinds) || result.FindFolder(folder) is not { OwnFileCount: > 0 } node)
            return DiskMapFolderFiles.Empty;

        // Regenerates the same sizes and names that FilesOf produced for Largest; max only limits
        // how many are returned.
        var shown = FilesOf(node, kinds).Take(max).ToList();
        var shownBytes = shown.Sum(f => f.Bytes);
        // Remainders are clamped at zero. For '/', swap.img uses all 4 GiB, so the result shows 0
        // bytes and 2 files not listed.
        return new DiskMapFolderFiles(shown, Math.Max(0, node.OwnBytes - shownBytes), Math.Max(0, node.OwnFileCount - shown.Count), false);
    }

    /// <summary>
    /// Chooses the tree for a scan root; the second item is passed to DiskMapResult as its
    /// unreadable list. Paths under home fall back to the generic folder when Everything finds no
    /// matching spec.
    /// </summary>
    private static (Spec Spec, IReadOnlyList<string> Unreadable) SpecFor(string path) => path switch
    {
        "/" => (SystemSpec(), ["/home", "/mnt/veri", "/boot/efi", "/tmp"]),
        "/home" => (S("home", 0, 0, HomeSpec("deniz"), S(Vallevan.Core.Localization.L.T("misafir"), 0.2, 140)), []),
        "/mnt/veri" => (DataSpec(), []),
        _ when path == Home => (HomeSpec("deniz"), []),
        _ when path.StartsWith($"{Home}/", StringComparison.Ordinal) && Everything($"{Home}/", path) is { } found => (found, []),
        _ => (S(Vallevan.Core.Localization.L.T("klasör"), 0.4, 60, S(Vallevan.Core.Localization.L.T("Arşiv"), 3.2, 400), S(Vallevan.Core.Localization.L.T("Medya"), 1.8, 220, S(Vallevan.Core.Localization.L.T("Eski"), 0.6, 90)), S(Content.Documents, DesignFolders.Documents, 0.3, 180)), []),
    };

    private static Spec? Everything(string prefix, string path)
    {
        // Walks from a newly built home tree by exact name, one path segment at a time.
        var homeSpec = HomeSpec("deniz");
        var kind = Content.Other;
        foreach (var part in path[prefix.Length..].Split('/'))
        {
            // A missing segment makes homeSpec null, and the ?. operator keeps it null for the
            // rest of the walk.
            homeSpec = homeSpec?.Children.FirstOrDefault(c => c.Name == part);
            if (homeSpec is not null && homeSpec.Kind != Content.Other) kind = homeSpec.Kind;   // içinde ne varsa o tür gösterilir
        }
        // The returned node carries the deepest non-Other kind on the path. Scanning the '2023'
        // folder under Pictures therefore keeps Photos, even though that folder has no kind of its
        // own.
        return homeSpec is not null ? homeSpec with { Kind = kind } : null;
    }

    private static void Fill(DiskMapNode node, Spec spec, Content inherited, Dictionary<string, Content> kinds, List<string> unreadable)
    {
        if (spec.Unreadable)
        {
            // Unreadable folders get no files, no kinds entry and no children.
            node.MarkUnreadable();
            unreadable.Add(node.FullPath);
            return;
        }
        // A folder of kind Other inherits its parent's kind, so Tatil 2024 under Videos becomes
        // Videos.
        var kind = spec.Kind == Content.Other ? inherited : spec.Kind;
        kinds[node.FullPath] = kind;
        var known = KnownFiles.TryGetValue(node.FullPath, out var known0) ? known0 : [];
        // Own size is the larger of the spec size and the known files' total, so known files
        // always fit: the models folder gets max(14.9, 7.95 + 3.9 + 2.9 = 14.75) = 14.9 GiB.
        var total = Math.Max((long)(spec.OwnGb * GB), known.Sum(f => (long)(f.Gb * GB)));
        // File count likewise never drops below the number of known files.
        node.AddFiles(total, Math.Max(spec.Files, known.Length));

        foreach (var child in spec.Children)
            Fill(node.AddFolder(child.Name), child, kind, kinds, unreadable);
    }

    // Tüm klasörlerin örnek dosyaları arasından en büyük yüz tanesi.
    private static List<DiskMapFile> Largest(DiskMapNode root, Dictionary<string, Content> kinds) =>
        Descendants(root).Where(n => n.OwnFileCount > 0).SelectMany(n => FilesOf(n, kinds)).OrderByDescending(f => f.Bytes).Take(100).ToList();

    /// <summary>
    /// Pre-order depth-first walk, parent before children. ScanAsync relies on this order for the
    /// paths it reports as progress.
    /// </summary>
    private static IEnumerable<DiskMapNode> Descendants(DiskMapNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var n in Descendants(child))
                yield return n;
    }

    /// <summary>Bir klasörün dosyaları. Gerçek dosya adları değil, türden türetilmiş örnekler.</summary>
    private static List<DiskMapFile> FilesOf(DiskMapNode node, Dictionary<string, Content> kinds)
    {
        var folder = node.FullPath;
        var files = new List<DiskMapFile>();
        // Known files keep their exact sizes and are dated Days before now.
        if (KnownFiles.TryGetValue(folder, out var known))
            files.AddRange(known.Select(f => new DiskMapFile(Join(folder, f.Name), (long)(f.Gb * GB), DateTime.UtcNow.AddDays(-f.Days), 1)));

        // kalan boyut, giderek küçülen örnek dosyalara dağıtılır; dosyaların hepsi üretilemiyorsa
        // kalanın yalnızca dörtte üçü kullanılır
        var rest = node.OwnBytes - files.Sum(f => f.Bytes);
        // Slots left for samples are limited both by the files the folder claims and by the cap
        // minus known files. Downloads claims 1204 with 4 known, so count = min(1200, 196) = 196.
        var count = Math.Min(node.OwnFileCount - files.Count, FilesPerFolder - files.Count);
        if (rest > 0 && count > 0)
        {
            const double decay = 0.86;
            // For Downloads, 196 is less than its 1200 missing files, so only 0.75 of its 0.2 GiB
            // leftover (16.2 minus 16.0 known) is spread.
            var total = count == node.OwnFileCount - files.Count ? rest : rest * 0.75;
            // Sum of the geometric series 1 + 0.86 + ... + 0.86^(count-1), so the sizes below add
            // up to total apart from truncation. For count 3 the sum is 2.5996, and 1 GiB splits
            // into about 0.385, 0.331 and 0.285 GiB.
            var sum = (1 - Math.Pow(decay, count)) / (1 - decay);
            var content = kinds.GetValueOrDefault(folder);
            // The character-code sum modulo 97 gives each folder a stable offset, so dates differ
            // between folders but repeat across calls relative to now.
            var seed = folder.Sum(c => c) % 97;
            for (var i = 0; i < count; i++)
            {
                var bytes = (long)(total * Math.Pow(decay, i) / sum);
                // Sizes only shrink, so once one truncates to zero, every later one would too.
                if (bytes <= 0) break;
                // Ages run from 1 to 700 days back and step by 13 days per file.
                files.Add(new DiskMapFile(Join(folder, SampleName(node.Name, content, i)), bytes,
                    DateTime.UtcNow.AddDays(-((seed + i * 13) % 700) - 1), 1));
            }
        }
        // Known and sample files are merged into one list, largest first.
        return files.OrderByDescending(f => f.Bytes).ToList();
    }

    /// <summary>Klasörün içerik türüne uygun örnek dosya adı.</summary>
    private static string SampleName(string folder, Content kind, int i) => kind switch
    {
        Content.Episodes => Vallevan.Core.Localization.L.F("Bölüm {0}.mkv", (i + 1).ToString("00")),
        Content.Videos => $"VID_2024{i % 12 + 1:00}{i * 7 % 28 + 1:00}_{1000 + i * 37 % 8000}.mp4",
        Content.Screenshots => Vallevan.Core.Localization.L.F("Ekran görüntüsü {0}.png", (i + 1).ToString("000")),
        Content.Photos => $"IMG_{folder}{i % 12 + 1:00}{i * 7 % 28 + 1:00}_{1000 + i * 37 % 8000}.jpg",
        Content.Music => Vallevan.Core.Localization.L.F("Parça {0}.flac", (i + 1).ToString("000")),
        Content.Games => $"pak01_{i:000}.vpk",
        Content.Packages => Vallevan.Core.Localization.L.F("paket-{0}.js", (i + 1).ToString("000")),
        Content.Documents => (i % 3) switch
        {
            0 => Vallevan.Core.Localization.L.F("Rapor {0}.pdf", (i + 1).ToString("00")),
            1 => Vallevan.Core.Localization.L.F("Taslak {0}.docx", (i + 1).ToString("00")),
            _ => Vallevan.Core.Localization.L.F("Tablo {0}.xlsx", (i + 1).ToString("00"))
        },
        Content.Cache => $"data_{i + 1:000}",
        Content.Downloads => (i % 4) switch
        {
            0 => Vallevan.Core.Localization.L.F("belge-{0}.pdf", (i + 1).ToString("00")),
            1 => Vallevan.Core.Localization.L.F("kurulum-{0}.deb", (i + 1).ToString("00")),
            2 => Vallevan.Core.Localization.L.F("arsiv-{0}.zip", (i + 1).ToString("00")),
            _ => Vallevan.Core.Localization.L.F("foto-{0}.jpg", (i + 1).ToString("00"))
        },
        Content.Backups => Vallevan.Core.Localization.L.F("yedek-{0}.tar", (i + 1).ToString("000")),
        _ => Vallevan.Core.Localization.L.F("dosya-{0}.dat", (i + 1).ToString("000")),
    };

    /// <summary>
    /// Avoids a double slash at the filesystem root: '/' and 'swap.img' give '/swap.img'.
    /// </summary>
    private static string Join(string folder, string name) => folder == "/" ? "/" + name : folder + "/" + name;
}
