/*
 * Finds removable package leftovers on an APT-based system and removes the ones the user picks.
 * ScanCoreAsync reads the dpkg package table once through ReadPackagesAsync and reuses that
 * name-to-size-and-status map for the autoremove size, the residual-config list and OldKernels. It
 * then checks flatpak and docker separately, each only when its command exists. Every Finding
 * carries a Payload record holding a Kind and a package list. FixOneAsync switches on that Kind to
 * run the matching apt-get, flatpak or docker command, and apt-get always goes through the
 * privileged runner via Apt.
 */
using System.Globalization;
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Kaldırılmış paketlerin kalıntıları ve artık gerekmeyen paketler:
/// <list type="bullet">
///   <item><c>apt-get -s autoremove</c>: APT'nin <em>kendi</em> otomatik-kurulu-artık-gereksiz tanımı</item>
///   <item>durum <c>rc</c>: paket kaldırılmış ama yapılandırma dosyaları duruyor (<c>purge</c>)</item>
///   <item>çalışan ve en yeni sürüm dışındaki eski çekirdekler; flatpak'in kullanılmayan çalışma zamanları</item>
///   <item>Docker'ın geri kazanılabilir alanı (<c>docker system df</c>), ilgili <c>prune</c> komutlarıyla</item>
/// </list></summary>
public sealed class PackageLeftoversModule : CareModuleBase
{
    /// <summary>
    /// Service bundle. Its Commands runner is used for scanning and for the flatpak and docker
    /// fixes, and its Privileged runner for apt-get.
    /// </summary>
    private readonly PlatformServices _s;

    public PackageLeftoversModule(PlatformServices services) => _s = services;

    public override string Id => "packages";
    public override string Name => T("Paket Artıkları");
    public override string Description => T("Artık gerekmeyen bağımlılıklar, kaldırılmış paketlerin yapılandırma kalıntıları, eski çekirdekler, kullanılmayan flatpak çalışma zamanları ve Docker artıkları.");
    public override ModuleCategory Category => ModuleCategory.Cleanup;

    /// <summary>
    /// Each section runs only when its command is present, so a system without dpkg, flatpak or
    /// docker simply yields fewer findings, possibly an empty list.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();
        if (CommandRunner.IsAvailable("dpkg-query") && CommandRunner.IsAvailable("apt-get"))
        {
            progress?.Report(new ScanProgress(T("Paket veritabanı"), null));
            // Name-to-(size in bytes, dpkg status) map that the autoremove, residual and kernel
            // steps below all read from.
            var packages = await ReadPackagesAsync(ct).ConfigureAwait(false);

            progress?.Report(new ScanProgress(T("Artık bağımlılıklar"), null));
            // The -s flag makes apt-get only simulate, so scanning removes nothing; the packages
            // it would remove are taken from the "Remv" lines of its output.
            var autoremove = ParseAutoremove((await _s.Commands.RunAsync("apt-get", new[] { "-s", "autoremove" }, ct,
                TimeSpan.FromMinutes(2)).ConfigureAwait(false)).StdOut);
            if (autoremove.Count > 0)
            {
                // SizeBytes sums the installed sizes from the dpkg map; a name missing from the
                // map adds 0 through GetValueOrDefault.
                findings.Add(new Finding
                {
                    Id = "autoremove",
                    ModuleId = Id,
                    Group = "APT",
                    Title = T($"Artık gerekmeyen bağımlılıklar ({autoremove.Count} paket)"),
                    Detail = T("Kurulan bir program kaldırılınca geride kalan, hiçbir paketin gerek duymadığı bağımlılıklar (apt-get autoremove)."),
                    SizeBytes = autoremove.Sum(p => packages.GetValueOrDefault(p).Item1),
                    ItemCount = autoremove.Count,
                    Items = autoremove,
                    RequiresElevation = true,
                    Payload = new Payload(Kind.Autoremove, autoremove)
                });
            }

            // A dpkg status starting with "rc" means the package is marked for removal and only
            // its config files remain; these findings get no SizeBytes.
            var residuals = packages.Where(kv => kv.Value.Item2.StartsWith("rc", StringComparison.Ordinal))
                .Select(kv => kv.Key).OrderBy(n => n).ToList();
            if (residuals.Count > 0)
            {
                findings.Add(new Finding
                {
                    Id = "residual-config",
                    ModuleId = Id,
                    Group = "APT",
                    Title = T($"Kaldırılmış paketlerin yapılandırma kalıntıları ({residuals.Count})"),
                    Detail = T("Paket silinmiş ama /etc altındaki ayar dosyaları duruyor (dpkg durumu 'rc'); purge ile temizlenir."),
                    ItemCount = residuals.Count,
                    Items = residuals,
                    RequiresElevation = true,
                    Payload = new Payload(Kind.PurgeResiduals, residuals)
                });
            }

            progress?.Report(new ScanProgress(T("Eski çekirdekler"), null));
            // If the release file yields null, the empty string matches no version, so OldKernels
            // keeps only the newest version.
            var running = ProcFs.ReadTrimmed("/proc/sys/kernel/osrelease") ?? "";
            // Only packages whose status starts with "ii" (installed) are passed in, so kernel
            // packages that are already removed are neither listed nor sized; each old version
            // becomes its own finding, not selected by default.
            foreach (var (version, pkgs, size) in OldKernels(
                         packages.Where(kv => kv.Value.Item2.StartsWith("ii", StringComparison.Ordinal))
                             .ToDictionary(kv => kv.Key, kv => kv.Value.Item1), running))
            {
                findings.Add(new Finding
                {
                    Id = "kernel:" + version,
                    ModuleId = Id,
                    Group = T("Eski çekirdekler"),
                    Title = "Linux " + version,
                    Detail = T($"Çalışan çekirdek {running}; en yeni kurulu sürüm tutulur. {pkgs.Count} paket kaldırılır."),
                    SizeBytes = size,
                    ItemCount = pkgs.Count,
                    Items = pkgs,
                    SelectedByDefault = false,
                    RequiresElevation = true,
                    Payload = new Payload(Kind.OldKernel, pkgs)
                });
            }
        }
        // SUSE/Arch: ayrı yönetici (zypper/pacman), bu sürüm APT tarafına dokunmuyor.

        if (CommandRunner.IsAvailable("flatpak"))
        {
            progress?.Report(new ScanProgress("Flatpak", null));
            var unused = await _s.Commands.RunAsync("flatpak",
                new[] { "list", "--runtime", "--columns=application" }, ct).ConfigureAwait(false);
            // flatpak list --runtime prints every installed runtime; the finding is offered
            // whenever any exist, and no size is set because only the uninstall step learns what
            // --unused removes.
            if (unused.Success && unused.StdOutLines.Any())
            {
                findings.Add(new Finding
                {
                    Id = "flatpak-unused",
                    ModuleId = Id,
                    Group = "Flatpak",
                    Title = T("Kullanılmayan çalışma zamanlarını kaldır"),
                    Detail = T("Hiçbir uygulamanın gerek duymadığı runtime ve uzantılar (flatpak uninstall --unused). Boyut kaldırma sırasında belli olur."),
                    SelectedByDefault = false,
                    Payload = new Payload(Kind.FlatpakUnused, Array.Empty<string>())
                });
            }
        }

        if (CommandRunner.IsAvailable("docker"))
        {
            progress?.Report(new ScanProgress("Docker", null));
            // With --format {{json .}}, docker prints one JSON object per resource type, which
            // ParseDockerDf turns into rows.
            var df = await _s.Commands.RunAsync("docker", new[] { "system", "df", "--format", "{{json .}}" }, ct,
                TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (df.Success)
            {
                foreach (var row in ParseDockerDf(df.StdOut))
                {
                    // Maps docker's Type text to a fix kind, a title, a detail and the default
                    // selection; only the build cache is preselected, since the other types can
                    // lose containers, data or downloaded images.
                    var (kind, title, detail, selected) = row.Type switch
                    {
                        "Images" => (Kind.DockerImages, T("Kullanılmayan imajlar"), T("Hiçbir kapsayıcının kullanmadığı imajlar (docker image prune -a). Yeniden gerekirse indirilir."), false),
                        "Build Cache" => (Kind.DockerBuildCache, T("Yapı önbelleği"), T("docker build ara katmanları (docker builder prune)."), true),
                        "Containers" => (Kind.DockerContainers, T("Durmuş kapsayıcılar"), T("Çalışmayan kapsayıcılar silinir; içlerindeki yazılabilir katman kaybolur (docker container prune)."), false),
                        "Local Volumes" => (Kind.DockerVolumes, T("Kullanılmayan birimler"), T("Hiçbir kapsayıcıya bağlı olmayan birimler; veri kaybı olabilir (docker volume prune)."), false),
                        _ => (Kind.DockerImages, row.Type, "", false)
                    };
                    // Types with nothing reclaimable produce no finding; volumes are marked Medium
                    // severity because pruning them can delete data.
                    if (row.ReclaimableBytes > 0)
                    {
                        findings.Add(new Finding
                        {
                            Id = "docker:" + row.Type,
                            ModuleId = Id,
                            Group = "Docker",
                            Title = title,
                            Detail = detail + " " + T($"Toplam {row.TotalCount}, etkin {row.Active}."),
                            SizeBytes = row.ReclaimableBytes,
                            SelectedByDefault = selected,
                            Severity = kind == Kind.DockerVolumes ? Severity.Medium : Severity.Info,
                            // Docker çoğu sistemde kullanıcının grubundadır: yönetici gerekmez (gerekirse
                            // engine "permission denied" der, bu Hata sayılır).
                            Payload = new Payload(kind, Array.Empty<string>())
                        });
                    }
                }
            }
            else if (df.StdErr.Contains("permission denied", StringComparison.OrdinalIgnoreCase))
            {
                // Any other docker failure, such as the daemon not answering, adds neither a
                // finding nor a warning.
                warnings.Add(T("Docker'a erişim yok (docker grubunda değilsiniz); Docker artıkları taranmadı."));
            }
        }

        return findings;
    }

    /// <summary>
    /// Returns one entry per package dpkg knows, keyed ordinally, with size converted to bytes and
    /// the status abbreviation trimmed.
    /// </summary>
    private async Task<Dictionary<string, (long Size, string Status)>> ReadPackagesAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, (long, string)>(StringComparer.Ordinal);
        // Tab-separated name, Installed-Size in KiB, and the status abbreviation, for example
        // "vim\t3500\tii ".
        var r = await _s.Commands.RunAsync("dpkg-query", new[] { "-W", "-f=${Package}\t${Installed-Size}\t${db:Status-Abbrev}\n" }, ct)
            .ConfigureAwait(false);
        foreach (var line in r.StdOutLines)
        {
            var f = line.Split('\t');
            if (f.Length >= 3)
            {
                // For "vim\t3500\tii " this stores ("vim", (3584000, "ii")); a size that fails to
                // parse becomes 0, and a repeated name keeps its last line.
                map[f[0]] = (long.TryParse(f[1], out var kib) ? kib * 1024 : 0, f[2].Trim());
            }
        }
        return map;
    }

    /// <summary>
    /// <c>apt-get -s autoremove</c> çıktısındaki <c>Remv pkg [sürüm]</c> satırlarından paket adları,
    /// tekrarsız ve sıralı.
    /// </summary>
    public static IReadOnlyList<string> ParseAutoremove(string output)
    {
        // For "Remv libfoo1 [1.2-3]" the second space-separated token, "libfoo1", is taken; lines
        // of other kinds, such as "Inst", are ignored.
        return output.Split('\n')
            .Where(l => l.StartsWith("Remv ", StringComparison.Ordinal))
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) // "Remv pkg [sürüm] …"
            .Distinct()
            .OrderBy(n => n)
            .ToList();
    }

    /// <summary>en yeni kurulu sürüm dışındaki çekirdekler, gruplanmış. Çalışan sürüm DAİMA korunur.</summary>
    public static IReadOnlyList<(string Version, IReadOnlyList<string> Packages, long Size)> OldKernels(
        IReadOnlyDictionary<string, long> installed, string running)
    {
        // Requiring a digit right after the prefix drops names such as linux-image-generic;
        // "linux-image-6.5.0-21-generic" gives version "6.5.0-21-generic".
        var versions = installed.Keys.Where(n => n.StartsWith("linux-image-", StringComparison.Ordinal)
                                              && char.IsDigit(n["linux-image-".Length]))
            .Select(n => n["linux-image-".Length..]).Distinct().ToList();
        if (versions.Count == 0)
        {
            return Array.Empty<(string, IReadOnlyList<string>, long)>();
        }
        // Versions are ordered by their numeric keys: [6,5,0,21,0] beats [6,5,0,14,0], so
        // 6.5.0-21-generic is newest.
        var newest = versions.OrderByDescending(VersionKey, Comparer<int[]>.Create(CompareVersion)).First();
        var result = new List<(string, IReadOnlyList<string>, long)>();
        foreach (var v in versions)
        {
            // Both the running and the newest version are kept; with running 6.5.0-14 and newest
            // 6.5.0-21 both stay, and only any older third version is returned.
            if (v == running || v == newest)
            {
                continue;
            }
            // O sürüme AİT olan (paket adında geçen) her şey: image + headers + common + tools + modules-extra.
            var pkgs = installed.Keys.Where(n => n.EndsWith("-" + v, StringComparison.Ordinal)
                                              && n.StartsWith("linux-", StringComparison.Ordinal)).OrderBy(n => n).ToList();
            // The size is the sum of every matched package from the installed map, so headers and
            // module packages count together with the image.
            result.Add((v, pkgs, pkgs.Sum(p => installed[p])));
        }
        return result;
    }

    // Sayı olarak karşılaştır ("1.9" < "1.10"): - ve . ile bölünmüş tam sayı dizisi.
    private static int[] VersionKey(string v) => v.Split(['.', '-'], StringSplitOptions.RemoveEmptyEntries)
        .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

    /// <summary>
    /// Compares key arrays element by element, treating a missing element as 0, so [6,5] equals
    /// [6,5,0]; non-numeric parts were already turned into 0 by VersionKey.
    /// </summary>
    private static int CompareVersion(int[] a, int[] b)
    {
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>docker system df --format {{json .}}: satır başına bir nesne, Type/Size/Reclaimable.</summary>
    public static IReadOnlyList<DockerDfRow> ParseDockerDf(string output)
    {
        var rows = new List<DockerDfRow>();
        // Empty lines are skipped, and a line that is not valid JSON is dropped by the catch below
        // without stopping the others.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Only Type is required; a missing TotalCount, Active, Size or Reclaimable gives
                // an empty string, which ParseDockerSize turns into 0.
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                rows.Add(new DockerDfRow(
                    e.GetProperty("Type").GetString() ?? "",
                    e.TryGetProperty("TotalCount", out var t) ? t.GetString() ?? "" : "",
                    e.TryGetProperty("Active", out var a) ? a.GetString() ?? "" : "",
                    ParseDockerSize(e.TryGetProperty("Size", out var s) ? s.GetString() ?? "" : ""),
                    ParseDockerSize(e.TryGetProperty("Reclaimable", out var rc) ? rc.GetString() ?? "" : "")));
            }
            catch (JsonException)
            {
                // JSON olmayan satır; atla.
            }
        }
        return rows;
    }

    /// <summary>Docker'ın kendi boyut metinleri: "5.29GB" (SI) veya "1.2GiB" (ikilik); ardındaki "(50%)" gibi ek atılır.</summary>
    public static long ParseDockerSize(string text)
    {
        // Only the first token is used, so "5.29GB (50%)" becomes "5.29GB".
        var t = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        int i = 0;
        while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.')) i++;
        // An empty string or one without a leading number gives 0; the invariant culture makes "."
        // the decimal point whatever the locale.
        if (i == 0 || !double.TryParse(t[..i], NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            return 0;
        }
        // The suffix is upper-cased so docker's "kB" matches "KB"; an unknown suffix falls back to
        // a multiplier of 1.
        double mult = t[i..].ToUpperInvariant() switch
        {
            "B" or "" => 1,
            "KB" => 1e3, "MB" => 1e6, "GB" => 1e9, "TB" => 1e12,
            "KIB" => 1024d, "MIB" => 1024d * 1024, "GIB" => 1024d * 1024 * 1024,
            _ => 1
        };
        // "5.29GB" gives 5.29 × 1e9 = 5290000000, and "1.2GiB" gives 1.2 × 1073741824, truncated
        // to 1288490188.
        return (long)(num * mult);
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // The payload is the Payload record the scan set on this finding; its Kind selects the
        // command to run.
        var p = (Payload)finding.Payload!;
        // Autoremove runs again instead of using the scanned list, so it removes whatever apt
        // considers unneeded at the time of the fix; purge runs get the exact package names from
        // the payload.
        var r = p.Kind switch
        {
            Kind.Autoremove => await Apt(new[] { "autoremove", "-y" }, ct).ConfigureAwait(false),
            Kind.PurgeResiduals => await Apt(new[] { "purge", "-y" }.Concat(p.Packages).ToArray(), ct).ConfigureAwait(false),
            Kind.OldKernel => await Apt(new[] { "purge", "-y" }.Concat(p.Packages).ToArray(), ct).ConfigureAwait(false),
            Kind.FlatpakUnused => await _s.Commands.RunAsync("flatpak", new[] { "uninstall", "--unused", "-y", "--noninteractive" },
                ct, TimeSpan.FromMinutes(20)).ConfigureAwait(false),
            Kind.DockerImages => await _s.Commands.RunAsync("docker", new[] { "image", "prune", "-a", "-f" }, ct, TimeSpan.FromMinutes(10)).ConfigureAwait(false),
            Kind.DockerBuildCache => await _s.Commands.RunAsync("docker", new[] { "builder", "prune", "-a", "-f" }, ct, TimeSpan.FromMinutes(10)).ConfigureAwait(false),
            Kind.DockerContainers => await _s.Commands.RunAsync("docker", new[] { "container", "prune", "-f" }, ct, TimeSpan.FromMinutes(10)).ConfigureAwait(false),
            Kind.DockerVolumes => await _s.Commands.RunAsync("docker", new[] { "volume", "prune", "-f" }, ct, TimeSpan.FromMinutes(10)).ConfigureAwait(false),
            _ => new CommandResult(1, "", T("Bilinmeyen tür."), false)
        };
        // On failure no space is reported as reclaimed and the runner's error summary is passed
        // on.
        if (!r.Success)
        {
            return new FixOutcome(finding, false, 0, r.ErrorSummary);
        }
        // apt-get kaldırılan boyutu bildirmiyor: taramadaki boyut kullanılır; Docker'ın "Total reclaimed
        // space: X" satırı varsa o boyut alınır.
        var size = finding.SizeBytes;
        // docker prune commands print a line like "Total reclaimed space: 1.5GB"; when it is
        // present, that value replaces the scan estimate.
        var reclaimed = r.StdOutLines.FirstOrDefault(l => l.StartsWith("Total reclaimed space:", StringComparison.Ordinal));
        if (reclaimed is not null)
        {
            // The text after the colon, for example " 1.5GB", is trimmed and parsed by
            // ParseDockerSize.
            size = ParseDockerSize(reclaimed[("Total reclaimed space:".Length)..]);
        }
        return new FixOutcome(finding, true, size, null);
    }

    /// <summary>
    /// apt-get runs through env with DEBIAN_FRONTEND=noninteractive so package scripts don't stop
    /// to ask questions, under the privileged runner with a thirty-minute timeout.
    /// </summary>
    private Task<CommandResult> Apt(string[] args, CancellationToken ct) =>
        _s.Privileged.RunAsync("env", new[] { "DEBIAN_FRONTEND=noninteractive", "apt-get" }.Concat(args).ToArray(),
            ct, TimeSpan.FromMinutes(30));

    /// <summary>
    /// Carries the fix kind and package names from the scan to FixOneAsync through Finding.Payload.
    /// </summary>
    private sealed record Payload(Kind Kind, IReadOnlyList<string> Packages);
    private enum Kind { Autoremove, PurgeResiduals, OldKernel, FlatpakUnused, DockerImages, DockerBuildCache, DockerContainers, DockerVolumes }
    /// <summary>
    /// One parsed docker system df line; the counts stay as the strings docker prints, and the
    /// sizes are in bytes.
    /// </summary>
    public sealed record DockerDfRow(string Type, string TotalCount, string Active, long SizeBytes, long ReclaimableBytes);
}
