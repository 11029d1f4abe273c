/*
 * Works out the file system of the home directory and which mounted volumes sit on non-rotating
 * disks, turns that into defragmentation and TRIM findings, and carries them out with privileged
 * commands. ScanCoreAsync gathers its facts through FsTypeAsync, IsHomeOnRotationalDisk and
 * SsdMounts, then attaches an Item record as the Payload of each finding. Later calls read that
 * payload back. FixOneAsync picks a command from Item.Kind. GetActions and RunActionAsync offer
 * the extra analyze and defrag buttons for ext4. The analyze button runs e4defrag -c and passes
 * its text to ParseE4defrag.
 */
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Modules;

/// <summary>
/// ext4/btrfs parçalanma analizi + birleştirme, SSD TRIM.
/// </summary>
public sealed partial class DiskOptimizeModule : CareModuleBase
{
    /// <summary>
    /// Supplies the home path, the unprivileged command runner used while scanning, and the
    /// privileged runner used by fixes and actions.
    /// </summary>
    private readonly PlatformServices _s;
    public DiskOptimizeModule(PlatformServices services) => _s = services;

    public override string Id => "diskopt";
    public override string Name => L.T("Disk İyileştirme");
    public override string Description => L.T(
        "ext4 parçalanma analizi ve birleştirme, SSD'ler için TRIM, btrfs birleştirme. " +
        "HDD'de parçalanma yavaşlatır; SSD'de TRIM ömrü ve hızı korur.");
    public override ModuleCategory Category => ModuleCategory.Speedup;
    public override bool IncludedInQuickCare => false;
    public override string FixVerb => L.T("İyileştir");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var findings = new List<Finding>();
        var home = _s.Paths.Home;

        progress?.Report(new ScanProgress(L.T("Dosya sistemi"), null));
        // fsType is null when findmnt is missing or fails; rotational is null unless exactly one
        // whole disk is found.
        var fsType = await FsTypeAsync(home, ct).ConfigureAwait(false);
        var rotational = IsHomeOnRotationalDisk();

        // The ext4 finding has CanFix false, so the fix pass skips it; its "e4defrag-analyze"
        // payload makes GetActions offer both the analyze and defrag buttons instead.
        if (fsType == "ext4" && CommandRunner.IsAvailable("e4defrag"))
        {
            findings.Add(new Finding
            {
                Id = "ext4-frag-analyze", ModuleId = Id, Group = L.T("Parçalanma"),
                Title = L.T("ext4 parçalanma analizi (yetki ister)"),
                Detail = $"{L.T("e4defrag diskin süper bloğunu okumak için root ister. 'Analiz et' ev dizininin parçalanma puanını çıkarır; 'Birleştir' yalnızca gerekiyorsa çalıştırın.")} {(rotational == true ? L.T("Disk mekanik (HDD): parçalanma hızı etkiler.") : rotational == false ? L.T("Disk SSD: parçalanmanın etkisi çok azdır.") : "")}",
                Path = home, CanFix = false, RequiresElevation = true,
                Payload = new Item("e4defrag-analyze", home)
            });
        }
        else if (fsType == "btrfs")
        {
            // Fixable but not preselected; FixOneAsync turns the "btrfs" payload into a recursive
            // btrfs defragment of the home directory.
            findings.Add(new Finding
            {
                Id = "btrfs-defrag", ModuleId = Id, Group = L.T("Parçalanma"),
                Title = L.T("btrfs birleştirme (ev dizini)"),
                Detail = L.T("btrfs anlık görüntü kullanıyorsanız birleştirme paylaşılan blokları çoğaltıp yer harcayabilir; emin değilseniz atlayın."),
                Path = home, CanFix = true, SelectedByDefault = false,
                Payload = new Item("btrfs", home)
            });
        }
        else if (fsType is not null)
        {
            // Any other detected file system gets an informational finding only; when fsType is
            // null no fragmentation finding is produced at all.
            findings.Add(new Finding
            {
                Id = "fs", ModuleId = Id, Group = L.T("Parçalanma"),
                Title = L.T($"Ev dizini {fsType} üzerinde"),
                Detail = L.T("Bu dosya sistemi için birleştirme aracı sunulmuyor."),
                CanFix = false
            });
        }

        // TRIM
        progress?.Report(new ScanProgress("TRIM", null));
        // TRIM findings depend only on SSD mounts, not on the home file system checked above.
        var ssds = SsdMounts();
        if (ssds.Count > 0)
        {
            findings.Add(new Finding
            {
                Id = "fstrim-now", ModuleId = Id, Group = "SSD",
                Title = L.T("Şimdi TRIM uygula (fstrim -av)"),
                Detail = L.T($"Silinmiş blokları SSD'ye bildirir; birkaç saniye sürer, veri kaybı riski yoktur. Bağlı SSD bölümleri: {string.Join(", ", ssds)}"),
                CanFix = true, SelectedByDefault = false, RequiresElevation = true,
                Payload = new Item("fstrim"), SafeToAutoApply = true
            });
            if (Systemctl.IsAvailable)
            {
                // Trim removes the trailing newline from the output so the comparison below can
                // match.
                var enabled = (await _s.Commands.RunAsync(
                    "systemctl", ["is-enabled", "fstrim.timer"], ct).ConfigureAwait(false)).StdOut.Trim();
                // Both "enabled" and "static" count as active. Anything else counts as off,
                // including "disabled" or empty output, and makes the finding fixable, preselected
                // and auto-applicable.
                var isEnabled = enabled is "enabled" or "static";
                findings.Add(new Finding
                {
                    Id = "fstrim-timer", ModuleId = Id, Group = "SSD",
                    Title = isEnabled ? L.T("Haftalık TRIM zamanlayıcısı etkin") : L.T("Haftalık TRIM zamanlayıcısı kapalı"),
                    Detail = isEnabled ? L.T("fstrim.timer her hafta çalışıyor.") : L.T("Etkinleştirilmezse SSD zamanla yavaşlar."),
                    Severity = isEnabled ? Severity.Info : Severity.Low,
                    CanFix = !isEnabled, SelectedByDefault = !isEnabled,
                    RequiresElevation = true,
                    Payload = new Item("fstrim-timer"), SafeToAutoApply = !isEnabled
                });
            }
        }
        else
        {
            // Informational only; nothing is offered for TRIM when no non-rotating disk has a
            // matching mount.
            findings.Add(new Finding
            {
                Id = "no-ssd", ModuleId = Id, Group = "SSD",
                Title = L.T("SSD bulunamadı"), Detail = L.T("TRIM yalnızca SSD'ler içindir."), CanFix = false
            });
        }

        return findings;
    }

    /// <summary>e4defrag puanından ev dizini için parçalanma bulgusu.</summary>
    private Finding FragmentationFinding(string home, int score, bool? needs, bool? rotational)
    {
        // Severity is Low only when e4defrag said defragmentation is needed and the disk is known
        // to be mechanical; every other combination is Info.
        var severity = needs == true
            ? (rotational == true ? Severity.Low : Severity.Info)
            : Severity.Info;
        // Without a "needs" verdict the score alone picks the wording, so a score of 45 reads
        // "hafif parçalanmış" and 20 reads "sorun yok".
        var verdict = needs == true ? L.T("birleştirme öneriliyor")
            : score > 30 ? L.T("hafif parçalanmış") : L.T("sorun yok");
        // SelectedByDefault uses rotational != false, so an unknown disk type is still preselected
        // when defragmentation is needed; only a known SSD opts out.
        return new Finding
        {
            Id = "ext4-frag", ModuleId = Id, Group = L.T("Parçalanma"),
            Title = L.T($"Ev dizini parçalanma puanı {score} ({verdict})"),
            Detail = (rotational == true ? L.T("Disk mekanik (HDD); parçalanma okuma hızını düşürür.") + " "
                      : rotational == false ? L.T("Disk SSD; parçalanmanın hız etkisi çok azdır.") + " " : "")
                     + L.T("e4defrag dosyaları çalışırken birleştirir; veri kaybı riski yoktur ama disk yoğun kullanılır."),
            Path = home, Severity = severity, CanFix = true,
            SelectedByDefault = needs == true && rotational != false,
            RequiresElevation = true,
            Payload = new Item("e4defrag", home)
        };
    }

    /// <summary>Ev dizininin diskinin dönen (mekanik) olup olmadığı; bilinmiyorsa null.</summary>
    private static bool? IsHomeOnRotationalDisk()
    {
        try
        {
            // Lists the entries under /sys/block and keeps only the names that
            // LinuxPerformanceSampler.IsWholeDisk accepts.
            var disks = Directory.GetDirectories("/sys/block")
                .Select(Path.GetFileName)
                .Where(n => n is not null && LinuxPerformanceSampler.IsWholeDisk(n))
                .ToList();
            // En basit ve güvenli sezgi: sistemde tek bir diskse onu uygula.
            if (disks.Count == 1)
            {
                // The kernel's queue/rotational flag is "1" for spinning media; any other content,
                // including a missing file, yields false here.
                var rot = ProcFs.ReadTrimmed($"/sys/block/{disks[0]}/queue/rotational");
                return rot == "1";
            }
            // With zero or several disks the home disk cannot be told apart, so the result is
            // unknown; any exception also yields null.
            return null;
        }
        catch { return null; }
    }

    /// <summary>fstrim'in ele alabildiği (mount noktalarından bağlı SSD)lar.</summary>
    private static List<string> SsdMounts()
    {
        var result = new List<string>();
        try
        {
            // A rotational flag of "0" marks the disk as non-rotating, which is what this list
            // treats as an SSD.
            var ssdDisks = Directory.GetDirectories("/sys/block")
                .Select(Path.GetFileName)
                .Where(n => n is not null && LinuxPerformanceSampler.IsWholeDisk(n)
                            && ProcFs.ReadTrimmed($"/sys/block/{n}/queue/rotational") == "0")
                .Select(n => n!)
                .ToList();
            if (ssdDisks.Count == 0) return result;
            var mounts = ProcFs.ReadLines("/proc/mounts");
            foreach (var line in mounts)
            {
                var parts = line.Split(' ');
                // /proc/mounts fields are device, mount point and file system type, separated by
                // spaces; only /dev/ devices are considered.
                if (parts.Length < 3 || !parts[0].StartsWith("/dev/", StringComparison.Ordinal)) continue;
                var dev = Path.GetFileName(parts[0]);
                // Partitions are matched to disks by name prefix, e.g. device "nvme0n1p2" matches
                // disk "nvme0n1" and "sda1" matches "sda".
                if ((parts[2] == "ext4" || parts[2] == "xfs" || parts[2] == "btrfs" || parts[2] == "f2fs")
                    && ssdDisks.Any(d => dev.StartsWith(d, StringComparison.Ordinal)))
                    result.Add(parts[1].Replace("\\040", " "));
            }
        }
        catch { }
        // The empty catch keeps whatever was collected before a failure; Distinct drops mount
        // points listed more than once.
        return result.Distinct().ToList();
    }

    /// <summary>e4defrag çıktısı: "Fragmentation score 30" ve yalnız bazı satırlarda defrag önerisi.</summary>
    public static (int? Score, bool? Needed) ParseE4defrag(string output)
    {
        // Every matching line overwrites the earlier value, so the last score and the last verdict
        // line win; either stays null when no line matches.
        int? score = null; bool? needed = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var m = ScoreRegex().Match(line);
            // The regex only captures digits, and invariant culture keeps parsing independent of
            // the user's locale.
            if (m.Success) score = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (line.Contains("does not need defragmentation", StringComparison.OrdinalIgnoreCase)) needed = false;
            else if (line.Contains("needs defragmentation", StringComparison.OrdinalIgnoreCase)) needed = true;
        }
        return (score, needed);
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        var item = finding.Payload as Item;
        // Findings without an Item payload, such as the informational ones, report failure rather
        // than throwing.
        if (item is null) return new FixOutcome(finding, false, 0, L.T("Uygulanacak bir şey yok."));

        // Only these four kinds have a command; "e4defrag-analyze" falls to the default arm and
        // fails as an unknown job.
        var r = item.Kind switch
        {
            "e4defrag" => await _s.Privileged.RunAsync(
                "e4defrag", [item.Path!], ct, timeout: TimeSpan.FromHours(2)).ConfigureAwait(false),
            "btrfs" => await _s.Privileged.RunAsync(
                "btrfs", ["filesystem", "defragment", "-r", item.Path!], ct, timeout: TimeSpan.FromHours(2)).ConfigureAwait(false),
            "fstrim" => await _s.Privileged.RunAsync(
                "fstrim", ["-av"], ct, timeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false),
            "fstrim-timer" => await _s.Privileged.RunAsync(
                "systemctl", ["enable", "--now", "fstrim.timer"], ct).ConfigureAwait(false),
            _ => new CommandResult(1, "", L.T("Bilinmeyen iş."), false)
        };
        // Both outcomes pass 0 as the third value; on failure the runner's ErrorSummary becomes
        // the message.
        return r.Success ? new FixOutcome(finding, true, 0, null) : new FixOutcome(finding, false, 0, r.ErrorSummary);
    }

    /// <summary>
    /// Pattern matching on the payload kind decides which buttons appear; every other finding gets
    /// an empty list.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding) => finding.Payload switch
    {
        Item { Kind: "e4defrag-analyze" } => [
            new FindingAction("analyze", L.T("Analiz et"), RequiresElevation: true),
            new FindingAction("defrag", L.T("Birleştir"), true, RequiresElevation: true)],
        Item { Kind: "e4defrag" } => [new FindingAction("defrag", L.T("Birleştir"), true, RequiresElevation: true)],
        _ => Array.Empty<FindingAction>()
    };

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        var item = finding.Payload as Item;
        // Items without a Path, such as "fstrim" and "fstrim-timer", are rejected here before any
        // command runs.
        if (item?.Path is null) return ActionResult.Fail(L.T("Bilinmeyen eylem."));
        switch (action.Id)
        {
            case "analyze":
            {
                // The -c flag only measures fragmentation; the 30-minute timeout is shorter than
                // the two hours allowed for an actual defrag.
                var r = await _s.Privileged.RunAsync("e4defrag", ["-c", item.Path!], ct, timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                if (!r.Success) return ActionResult.Fail(r.ErrorSummary);
                var (score, needed) = ParseE4defrag(r.StdOut);
                // A successful run without a score line is reported as a failure rather than as a
                // zero score.
                if (score is null) return ActionResult.Fail(L.T("e4defrag puan üretmedi (ext4 extent özelliği kapalı olabilir)."));
                // Uses the same 30-point threshold as FragmentationFinding, so both wordings agree
                // for the same score.
                var hint = needed == true ? L.T("birleştirme öneriliyor")
                    : score > 30 ? L.T("hafif parçalanmış, gerek yok") : L.T("sorun yok");
                return ActionResult.Ok(L.T($"Parçalanma puanı {score}: {hint}."));
            }
            case "defrag":
            {
                // Runs the same command and timeout as the "e4defrag" arm of FixOneAsync.
                var r = await _s.Privileged.RunAsync("e4defrag", [item.Path!], ct, timeout: TimeSpan.FromHours(2)).ConfigureAwait(false);
                return r.Success ? ActionResult.Ok(L.T("Birleştirme tamamlandı.")) : ActionResult.Fail(r.ErrorSummary);
            }
            default:
                return ActionResult.Fail(L.T("Bilinmeyen eylem."));
        }
    }

    /// <summary>
    /// Kind is one of "e4defrag-analyze", "e4defrag", "btrfs", "fstrim" or "fstrim-timer"; Path is
    /// set only for the first three.
    /// </summary>
    private sealed record Item(string Kind, string? Path = null);

    /// <summary>
    /// Captures the number that follows "Fragmentation score" and any whitespace in e4defrag
    /// output.
    /// </summary>
    [GeneratedRegex(@"Fragmentation score\s+(\d+)")]
    private static partial Regex ScoreRegex();

    /// <summary>Ev dizininin bölüm fs tipi (findmnt yoksa null).</summary>
    private async Task<string?> FsTypeAsync(string path, CancellationToken ct)
    {
        if (!CommandRunner.IsAvailable("findmnt")) return null;
        // -T resolves the mount that contains the path; -n drops the header and -o FSTYPE prints
        // only the type column.
        var r = await _s.Commands.RunAsync("findmnt", ["-T", path, "-no", "FSTYPE"], ct).ConfigureAwait(false);
        // Only the first output line is kept, so a single type string is returned even if several
        // lines come back.
        return r.Success ? r.StdOut.Trim().Split('\n')[0] : null;
    }
}
