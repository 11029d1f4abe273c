namespace Vallevan.Linux.Migration;

/// <summary>
/// Linux program listeleme + seçili kurulumun saf hesap kısmı: dpkg -W çıktısı,
/// initial-status ile kurulum-temeli filtresi, snap/flatpak/apt-policy parse'ları ve
/// kurulum argüman dizileri. Paket adları kabuk metni olarak değil argv dizisi olarak
/// geçilir (shell yok); yine de isimler PackageNames ile doğrulanır.
/// </summary>
public static class LinuxProgramRules
{
    /// <summary>Kurulumla gelen temel paketlerin kaydı.</summary>
    public const string InitialStatusFile = "/var/log/installer/initial-status.gz";

    /// <summary>dpkg-query -f argümanları — \t ayırıcı.</summary>
    public static readonly string[] DpkgQueryArgs =
    [
        "-W",
        "-f=${Package}\t${db:Status-Abbrev}\t${Section}\t${Priority}\t${Version}\t${Depends}\t${Recommends}\n",
    ];

    /// <summary>dpkg -W çıktısı → kayıtlar; alan eksik satırlar atlanır.</summary>
    public static IReadOnlyList<DpkgPackage> ParseDpkg(string output)
    {
        var list = new List<DpkgPackage>();
        foreach (var line in output.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            // Lines with fewer than seven tab fields are skipped, which covers the empty piece
            // after the final newline. Extra fields are ignored.
            if (f.Length < 7 || f[0].Length == 0) continue;
            // Only Status is trimmed; the other fields are stored exactly as dpkg printed them.
            list.Add(new DpkgPackage(f[0], f[1].Trim(), f[2], f[3], f[4], f[5], f[6]));
        }
        return list;
    }

    /// <summary>initial-status dökümü → kurulumla gelen paket adları (yalnız "Package:" alanı).</summary>
    public static HashSet<string> ParseInitialStatus(string text)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            if (!raw.StartsWith("Package:", StringComparison.Ordinal)) continue;
            // Skips the eight characters of "Package:" and trims the rest.
            var name = raw[8..].Trim();
            if (name.Length > 0) set.Add(name);
        }
        return set;
    }

    /// <summary>Depends/Recommends alanından ad çıkarımı: virgülle ayırma; "|"
    /// alternatifler; sürüm parantezi + :any eki atılır.</summary>
    public static IEnumerable<string> DependencyNames(string field)
    {
        foreach (var clause in field.Split([','], StringSplitOptions.RemoveEmptyEntries))
        foreach (var alt in clause.Split(['|'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Strips a version constraint and an architecture qualifier: " libc6 (>= 2.34)" gives
            // "libc6" and "python3:any" gives "python3".
            var name = alt.Trim().Split([' ', '(']) [0].Split(':') [0].Trim();
            if (name.Length > 0) yield return name;
        }
    }

    /// <summary>Önyükleme/çekirdek paketleri — taşınmaz, hedef sistem kendi sürümünü tutar.</summary>
    private static readonly string[] BootOrKernelPrefixes =
    [
        "linux-image", "linux-headers", "linux-modules", "linux-generic", "linux-signed", "linux-hwe", "linux-oem", "linux-lowlatency", "linux-tools-", "linux-cloud-tools",
        "grub-", "grub2", "shim", "efibootmgr", "mokutil", "secureboot-db", "intel-microcode", "amd64-microcode", "nvidia-driver-",
    ];

    public static bool IsBootOrKernel(string package)
        => BootOrKernelPrefixes.Any(p => package.StartsWith(p, StringComparison.Ordinal));

    /// <summary>Kurulu olmayan, sistemle gelen, required/important önceliğindeki,
    /// önyükleme/çekirdek veya geçersiz adları at — atılanlar sayılır; sonuç ordinal-sıralı.
    /// Mimari eki ("libc6:amd64") kurulu listede taban ada göre bulunur. Sistem kümesi:
    /// initial-status + Section'ı metapackages olanlar ve onların Depends/Recommends adları.</summary>
    public static (IReadOnlyList<string> accepted, int skipped) FilterManual(
        IEnumerable<string> manual, IReadOnlyList<DpkgPackage> packages, ISet<string>? initialStatus)
    {
        // Duplicate names, for example one per architecture, collapse to the first installed
        // record, so ToDictionary cannot throw on a repeated key.
        var byName = packages.Where(p => p.IsInstalled).GroupBy(p => p.Name, StringComparer.Ordinal)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Sistem kümesi: metapackages dalındakiler VE onlardan Depends/Recommends ile
        // çekilenler — dpkg'nin kendi etiketlerine dayanır, dağıtım sınıflandırma
        // listesi tutulmaz.
        var system = new HashSet<string>(initialStatus ?? new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        // EndsWith also catches sections with an area prefix, such as "universe/metapackages".
        // Only direct Depends/Recommends are added; the walk does not recurse.
        foreach (var p in byName.Values.Where(p => p.Section.EndsWith("metapackages", StringComparison.Ordinal)))
        {
            system.Add(p.Name);
            foreach (var d in DependencyNames(p.Depends).Concat(DependencyNames(p.Recommends))) system.Add(d);
        }
        var result = new List<string>();
        var skipped = 0;
        foreach (var raw in manual.Select(m => m.Trim()).Where(m => m.Length > 0).Distinct(StringComparer.Ordinal))
        {
            // The architecture suffix is removed only for lookups; the original "libfoo:amd64"
            // form is what gets validated and returned.
            var bare = raw.Split(':')[0]; // "libfoo:amd64" — kurulu listede taban ad
            // Three conditions keep a name: its base name is installed, it is not in the system
            // set, and its priority is neither required nor important. A name missing from byName
            // counts as skipped.
            var system_arch = byName.TryGetValue(bare, out var p) && !system.Contains(bare) && p.Priority is not ("required" or "important");
            if (!system_arch || IsBootOrKernel(bare) || !Core.Migration.PackageNames.IsValidApt(raw)) skipped++;
            else result.Add(raw);
        }
        result.Sort(StringComparer.Ordinal);
        return (result, skipped);
    }

    /// <summary>snapd/altyapı snap'i mi — notlarda base/snapd/core/gadget/kernel varsa,
    /// bilinen altyapı adlarından biriyse ya da çalışma zamanı desenine uyuyorsa
    /// (coreNN, gnome-N, kde-frameworks-, kf5-/kf6-, mesa-, gpu-, wine-platform).</summary>
    public static bool IsSnapInfrastructure(Modules.SnapListEntry s)
    {
        // Any one of these snap notes marks the entry as infrastructure, whatever its name.
        if (s.NoteList.Any(n => n is "base" or "snapd" or "core" or "gadget" or "kernel")) return true;
        var name = s.Name;
        // The core pattern needs digits after "core": "core22" matches but "core-foo" does not.
        // The gnome pattern needs a digit right after "gnome-".
        return name is "bare" or "core" or "snapd" or "gtk-common-themes" or "gtk2-common-themes" or "snapd-desktop-integration"
            || (name.StartsWith("core", StringComparison.Ordinal) && name.Length > 4 && name[4..].All(char.IsDigit))
            || (name.StartsWith("gnome-", StringComparison.Ordinal) && name.Length > 6 && char.IsDigit(name[6]))
            || name.StartsWith("kde-frameworks-", StringComparison.Ordinal)
            || name.StartsWith("kf5-", StringComparison.Ordinal)
            || name.StartsWith("kf6-", StringComparison.Ordinal)
            || name.StartsWith("mesa-", StringComparison.Ordinal)
            || name.StartsWith("gpu-", StringComparison.Ordinal)
            || name.StartsWith("wine-platform", StringComparison.Ordinal);
    }

    /// <summary>İzlenen kanalın ilk iki parçası ("latest/candidate"); boş, "-",
    /// varsayılan stable ("latest/stable", "stable") ya da doğrulamadan geçmeyen kanal → null.</summary>
    public static string? SnapChannel(string tracking)
    {
        var t = tracking.Trim();
        // Empty segments and truncation ellipses are dropped, so "latest/candidate…" style cells
        // do not produce a bogus segment.
        var parts = t.Split('/').Where(p => p.Length > 0 && p != "…" && p != "...").ToList();
        // "-" has no slash, so it would survive as a single part; this check catches it
        // explicitly.
        if (parts.Count == 0 || t == "-") return null;
        // Only track/risk are kept: "latest/edge/fix" gives "latest/edge".
        var channel = string.Join('/', parts.Take(2));
        // Default stable returns null so the install command takes the default channel without a
        // --channel flag.
        if (channel is "latest/stable" or "stable") return null;
        if (!Core.Migration.PackageNames.IsValidSnapChannel(channel)) return null;
        return channel;
    }

    /// <summary>Seçili snap girdileri: altyapı + geçersiz adlar atılır.</summary>
    public static IReadOnlyList<Core.Migration.ProgramEntry> SnapEntries(IReadOnlyList<Modules.SnapListEntry> snaps)
        => snaps.Where(s => !IsSnapInfrastructure(s) && Core.Migration.PackageNames.IsValidSnap(s.Name))
            .Select(s => new Core.Migration.ProgramEntry
            {
                Source = "snap",
                Id = s.Name,
                Version = Core.Migration.PackageNames.IsValidVersion(s.Version) ? s.Version : null,
                Channel = SnapChannel(s.Tracking),
                Classic = s.IsClassic,
            }).OrderBy(e => e.Id, StringComparer.Ordinal).ToList();

    /// <summary>flatpak list --columns=application,origin: "app\torigin" satırları.</summary>
    public static IReadOnlyList<(string Id, string? Origin)> ParseFlatpakApps(string output)
    {
        var list = new List<(string, string?)>();
        foreach (var line in output.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            // Split always yields at least one element, so f[0] is safe even on an empty line. The
            // invalid-id check then drops that line.
            var id = f[0].Trim();
            if (!Core.Migration.PackageNames.IsValidFlatpakApp(id)) continue;
            // An invalid or missing origin does not drop the app; it is kept with a null origin.
            var origin = f.Length > 1 && Core.Migration.PackageNames.IsValidFlatpakRemote(f[1].Trim()) ? f[1].Trim() : null;
            list.Add((id, origin));
        }
        return list;
    }

    /// <summary>flatpak remote-list --columns=name: bir ad/satır; geçersizler atılır.</summary>
    public static IReadOnlyList<string> ParseFlatpakRemotes(string output)
        => output.Split('\n').Select(l => l.Split('\t')[0].Trim())
            .Where(Core.Migration.PackageNames.IsValidFlatpakRemote)
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>apt-cache policy çıktısı: Candidate: alanları; kurulabilir aday yoksa
    /// null değerli sözlük kaydı.</summary>
    public static IReadOnlyDictionary<string, string?> ParseAptPolicy(string output)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        string? name = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            // An unindented line ending in ':' starts a new package block. The package is
            // registered as null first, so names with no Candidate line still appear.
            if (!char.IsWhiteSpace(line[0]) && line.EndsWith(':')) { name = line[..^1].Trim(); result.TryAdd(name, null); continue; }
            var t = line.Trim();
            if (name != null && t.StartsWith("Candidate:", StringComparison.Ordinal))
            {
                // Skips the ten characters of "Candidate:".
                var cand = t[10..].Trim();
                // "(none)" means there is no installable candidate and is stored as null.
                result[name] = cand is "(none)" or "" ? null : cand;
            }
        }
        return result;
    }

    /// <summary>/etc/os-release: ID + VERSION_ID + PRETTY_NAME (tırnaksız değer).</summary>
    public static (string? Id, string? VersionId, string? Pretty) ParseOsRelease(string text)
    {
        string? id = null, ver = null, pretty = null;
        foreach (var line in text.Split('\n'))
        {
            // Lines with no '=' or with '=' first are ignored. For repeated keys the last value
            // wins.
            var eq = line.IndexOf('='); if (eq <= 0) continue;
            // Splits at the first '=' only, so values containing '=' stay intact. Surrounding
            // quotes are stripped, but escape sequences are not decoded.
            var k = line[..eq].Trim(); var v = line[(eq + 1)..].Trim().Trim('"', '\'');
            switch (k) { case "ID": id = v; break; case "VERSION_ID": ver = v; break; case "PRETTY_NAME": pretty = v; break; }
        }
        return (id, ver, pretty);
    }

    /// <summary>apt-get argüman dizisi — paket adı kabuk metni değil argv öğesidir;
    /// yine de doğrulanır; --no-remove ile hiçbir paket kaldırılmaz, dpkg kilidi beklenir.</summary>
    public static string[] AptInstallArgs(string package)
    {
        // The name is validated even though it is passed as a single argv element.
        if (!Core.Migration.PackageNames.IsValidApt(package))
            throw new ArgumentException("Geçersiz paket adı: " + package, nameof(package));
        // The environment assignment is element zero, so this array is meant to be run through
        // something like env. The lock timeout makes apt wait up to 120 seconds for the dpkg lock.
        return ["DEBIAN_FRONTEND=noninteractive", "apt-get", "install", "-y", "--no-remove",
                "-o", "DPkg::Lock::Timeout=120", package];
    }

    /// <summary>snap install — varsayılan kanal komuttan düşer; --classic yalnız
    /// gerektiği yerde.</summary>
    public static string[] SnapInstallArgs(Core.Migration.ProgramEntry e)
    {
        if (!Core.Migration.PackageNames.IsValidSnap(e.Id))
            throw new ArgumentException("Geçersiz snap adı: " + e.Id, nameof(e));
        var a = new List<string> { "install" };
        if (e.Classic) a.Add("--classic");
        // The channel is validated again here, because a ProgramEntry can come from somewhere
        // other than SnapChannel.
        if (e.Channel is { } ch && Core.Migration.PackageNames.IsValidSnapChannel(ch)) a.Add("--channel=" + ch);
        a.Add(e.Id);
        return [.. a];
    }

    /// <summary>flatpak install — geçerli remote yoksa yalnız kimlikle kurulur.</summary>
    public static string[] FlatpakInstallArgs(Core.Migration.ProgramEntry e)
    {
        if (!Core.Migration.PackageNames.IsValidFlatpakApp(e.Id))
            throw new ArgumentException("Geçersiz flatpak kimliği: " + e.Id, nameof(e));
        var o = e.Origin;
        // With no remote, only the id is passed, leaving flatpak to resolve the remote itself.
        return o != null && Core.Migration.PackageNames.IsValidFlatpakRemote(o)
            ? ["install", "-y", "--noninteractive", o, e.Id]
            : ["install", "-y", "--noninteractive", e.Id];
    }
}
