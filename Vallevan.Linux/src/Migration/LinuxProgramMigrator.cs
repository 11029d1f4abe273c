/*
 * Lists the programs installed through APT, Snap and Flatpak, checks which entries of a saved list
 * are already present or cannot be installed here, and installs single entries. ExportAsync and
 * ReadInstalledAsync both read the distribution identity from the os-release file. Each then
 * queries a package tool only when its command is available, so a missing tool leaves that source
 * out or marks it unavailable instead of throwing. Parsing and filtering of tool output is left to
 * LinuxProgramRules and SnapHold. This class runs the commands through the shared PlatformServices
 * and turns their results into ProgramList, InstalledState and InstallResult values, with failed
 * exports recorded as notes rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Platform;
using Vallevan.Linux.Modules;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Migration;

/// <summary>
/// Linux'ta "biz nelerini kurmuştuk" sorusu. Debian / Ubuntu'da APT, Snap ve Flatpak ayrı ayrı
/// okunur. Hangi dağıtımların hangisine sahip
/// olduğunu bilmiyoruz; ne varsa sorarız, elimizdekileri söyleriz.
/// </summary>
public sealed class LinuxProgramMigrator : IProgramMigrator
{
    private readonly PlatformServices _s;
    /// <summary>
    /// File read for the distribution id, version and name. The constructor defaults it to
    /// /etc/os-release, and another path can be passed in its place.
    /// </summary>
    private readonly string _osReleasePath;

    public LinuxProgramMigrator(PlatformServices services, string osReleasePath = "/etc/os-release")
    {
        _s = services;
        _osReleasePath = osReleasePath;
    }

    public string Os => "linux";

    /// <summary>
    /// Matches InstallAsync, where apt and snap go through _s.Privileged and flatpak uses the
    /// ordinary command runner. Flatpak and unknown sources therefore return false.
    /// </summary>
    public bool NeedsElevation(ProgramEntry entry) => entry.Source is "apt" or "snap";

    public async Task<ProgramList> ExportAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // When the file cannot be read, the null from ReadText becomes an empty string, so
        // ParseOsRelease still runs and the export continues.
        var (distroId, distroVersion, distroName) = LinuxProgramRules.ParseOsRelease(ProcFs.ReadText(_osReleasePath) ?? "");
        var list = new ProgramList
        {
            CreatedAt = DateTimeOffset.Now,
            Os = "linux",
            OsName = distroName,
            DistroId = distroId,
            DistroVersion = distroVersion,
        };
        // Falls back to this class's own assembly when GetEntryAssembly returns null.
        list.VallevanVersion = Vallevan.Core.Update.AppVersion.Of(System.Reflection.Assembly.GetEntryAssembly()
            ?? typeof(LinuxProgramMigrator).Assembly);

        // APT: elle kurulmuş paketler; kurulumla ya da dağıtımla gelenler, temel sistem ve
        // çekirdek / önyükleyici paketleri ayıklanır.
        if (CommandRunner.IsAvailable("apt-mark") && CommandRunner.IsAvailable("dpkg-query"))
        {
            progress?.Report(L.T("Elle kurulmuş APT paketleri"));
            // Both commands must succeed before anything is added. apt-mark supplies the manual
            // package names, and dpkg-query supplies installed state and versions.
            var manual = await _s.Commands.RunAsync("apt-mark", ["showmanual"], ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            var status = await _s.Commands.RunAsync("dpkg-query", LinuxProgramRules.DpkgQueryArgs, ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            if (manual.Success && status.Success)
            {
                var packages = LinuxProgramRules.ParseDpkg(status.StdOut);
                var installed = ReadInitialStatus();
                // installed may be null. In that case FilterManual works without the installer's
                // package list, and the second, shorter note text is chosen.
                var (names, droppedCount) = LinuxProgramRules.FilterManual(manual.StdOutLines, packages, installed);
                // When the same name is listed more than once as installed, the version of the
                // first such entry is kept.
                var versions = packages.Where(p => p.IsInstalled).GroupBy(p => p.Name)
                    .ToDictionary(g => g.Key, g => g.First().Version, StringComparer.Ordinal);
                // A suffix after a colon, as in "foo:i386", is cut off before the lookup, so the
                // entry gets the version recorded under "foo". A version that
                // PackageNames.IsValidVersion rejects is stored as null.
                list.Programs.AddRange(names.Select(k => new ProgramEntry
                {
                    Source = "apt",
                    Id = k,
                    Version = versions.TryGetValue(k.Split(':')[0], out var v) && PackageNames.IsValidVersion(v) ? v : null,
                }));
                // Kept plus dropped gives the number of manual packages examined. For example, 120
                // kept and 30 dropped produce a note saying 30 of 150 were left out.
                var considered = names.Count + droppedCount;
                list.Notes.Add(installed is not null
                    ? L.T($"APT: elle kurulmuş {considered} paketten {droppedCount} tanesi kurulumla ya da dağıtımla geldiği " +
                          $"(meta paketler ve bağımlılıkları, kurulumun ilk paket listesi), temel " +
                          $"sistem ya da çekirdek / önyükleyici olduğu için dışarıda bırakıldı. Yöntem yaklaşıktır.")
                    : L.T($"APT: elle kurulmuş {considered} paketten {droppedCount} tanesi kurulumla ya da dağıtımla geldiği " +
                          $"(meta paketler ve bağımlılıkları), temel sistem ya da çekirdek / önyükleyici olduğu için " +
                          $"dışarıda bırakıldı. Yöntem yaklaşıktır."));
            }
            else
            {
                // Shows the error of whichever command failed, checking apt-mark first.
                list.Notes.Add(L.T($"APT paketleri okunamadı: {(manual.Success ? status.ErrorSummary : manual.ErrorSummary)}"));
            }
        }

        if (CommandRunner.IsAvailable("snap"))
        {
            progress?.Report(L.T("Snap paketleri"));
            var r = await _s.Commands.RunAsync("snap", ["list", "--unicode=never"], ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            if (r.Success)
            {
                // Uses the same snap list parser as ReadInstalledAsync, so exported names and
                // installed names compare alike.
                var entries = SnapHold.ParseList(r.StdOut);
                list.Programs.AddRange(LinuxProgramRules.SnapEntries(entries));
            }
            else
            {
                list.Notes.Add(L.T($"Snap listesi okunamadı: {r.ErrorSummary}"));
            }
        }

        if (CommandRunner.IsAvailable("flatpak"))
        {
            progress?.Report(L.T("Flatpak uygulamaları"));
            // Lists only applications, with their id and remote. The remote is stored as Origin so
            // ReadInstalledAsync can check that it exists on the target system.
            var r = await _s.Commands.RunAsync("flatpak",
                ["list", "--app", "--columns=application,origin"], ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            if (r.Success)
            {
                var apps = LinuxProgramRules.ParseFlatpakApps(r.StdOut);
                list.Programs.AddRange(apps.Select(a => new ProgramEntry
                {
                    Source = "flatpak",
                    Id = a.Id,
                    Origin = a.Origin,
                }));
            }
            else
            {
                list.Notes.Add(L.T($"Flatpak listesi okunamadı: {r.ErrorSummary}"));
            }
        }

        return list;
    }

    /// <summary>
    /// Kurulumun ilk paket listesi (<c>/var/log/installer/initial-status.gz</c>): dpkg'ın sistemi ilk
    /// kurarken kurduğu paketler. Dosya yoksa, okunamıyorsa ya da boşsa <c>null</c>.
    /// </summary>
    private static HashSet<string>? ReadInitialStatus()
    {
        // Returns null for a missing, unreadable, corrupt or empty file, so ExportAsync treats all
        // of these cases the same way.
        const string path = "/var/log/installer/initial-status.gz";
        try
        {
            if (!File.Exists(path)) return null;
            using var file = File.OpenRead(path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var text = new StreamReader(gz);
            var set = LinuxProgramRules.ParseInitialStatus(text.ReadToEnd());
            // An empty set becomes null, so ExportAsync picks the note text that does not mention
            // the installer list.
            return set.Count > 0 ? set : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    public async Task<InstalledState> ReadInstalledAsync(ProgramList wanted, CancellationToken ct)
    {
        var (distroId, distroVersion, _) = LinuxProgramRules.ParseOsRelease(ProcFs.ReadText(_osReleasePath) ?? "");
        var state = new InstalledState { Os = "linux", DistroId = distroId, DistroVersion = distroVersion };

        // The apt source counts only when both dpkg-query and apt-get exist. Otherwise the whole
        // source is marked unavailable in the else branch.
        if (CommandRunner.IsAvailable("dpkg-query") && CommandRunner.IsAvailable("apt-get"))
        {
            var r = await _s.Commands.RunAsync("dpkg-query", LinuxProgramRules.DpkgQueryArgs, ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            var names = LinuxProgramRules.ParseDpkg(r.StdOut).Where(p => p.IsInstalled).Select(p => p.Name).ToList();
            state.Add("apt", names);

            // Entries the current system lacks. Only these are checked against the repositories,
            // and only when apt-cache exists; without it, missing packages are left unmarked.
            var missing = wanted.Programs.Where(p => p.Source == "apt" && !state.IsInstalled(p)).ToList();
            if (missing.Count > 0 && CommandRunner.IsAvailable("apt-cache"))
            {
                // apt-cache policy birden fazla paket alıyor — paketleri birer birer sormak dakikalar alırdı.
                var candidates = new Dictionary<string, string>(StringComparer.Ordinal);
                // Batches of at most 200 names per call. For example, 450 missing packages produce
                // three apt-cache calls of 200, 200 and 50.
                foreach (var chunk in missing.Chunk(200))
                {
                    var policy = await _s.Commands.RunAsync("apt-cache", ["policy", .. chunk.Select(p => p.Id)], ct,
                        timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
                    foreach (var (name, candidate) in LinuxProgramRules.ParseAptPolicy(policy.StdOut))
                        candidates[name] = candidate;
                }
                foreach (var p in missing)
                {
                    // A package absent from the policy output, or with a null candidate, is marked
                    // unavailable under its Key. Packages with a candidate stay simply not
                    // installed.
                    if (!candidates.TryGetValue(p.Id, out var c) || c is null)
                        state.Unavailable[p.Key] = L.T("Bu sistemin depolarında yok; paket başka bir depodan (ör. üreticinin deposu) geliyorsa önce o depoyu ekleyin ya da elle kurun.");
                }
            }
        }
        else
        {
            // Without dpkg-query and apt-get, every apt entry is covered by this source-level
            // message instead of per-package checks.
            state.SourceUnavailable["apt"] = L.T("Bu sistemde APT yok (Debian / Ubuntu tabanlı değil); paketin karşılığını dağıtımın paket yöneticisiyle kurun.");
        }

        if (CommandRunner.IsAvailable("snap"))
        {
            var r = await _s.Commands.RunAsync("snap", ["list", "--unicode=never"], ct,
                timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            // Snap availability is not checked per package; only the installed names are recorded.
            state.Add("snap", Modules.SnapHold.ParseList(r.StdOut).Select(s => s.Name));
        }
        else state.SourceUnavailable["snap"] = L.T("snapd kurulu değil.");

        if (CommandRunner.IsAvailable("flatpak"))
        {
            var apps = await _s.Commands.RunAsync("flatpak", ["list", "--app", "--columns=application,origin"],
                ct, timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            state.Add("flatpak", LinuxProgramRules.ParseFlatpakApps(apps.StdOut).Select(a => a.Id));

            var remotes = await _s.Commands.RunAsync("flatpak", ["remotes", "--columns=name"],
                ct, timeout: TimeSpan.FromMinutes(1), environment: CLocale).ConfigureAwait(false);
            // Remote names are compared with exact, case-sensitive matching.
            var known = new HashSet<string>(LinuxProgramRules.ParseFlatpakRemotes(remotes.StdOut), StringComparer.Ordinal);
            // Flatpak entries without an Origin are never marked unavailable here.
            foreach (var p in wanted.Programs.Where(p => p.Source == "flatpak" && p.Origin is not null && !known.Contains(p.Origin!)))
                state.Unavailable[p.Key] = L.T($"'{p.Origin}' Flatpak deposu bu sistemde ekli değil; önce depoyu ekleyin.");
        }
        else state.SourceUnavailable["flatpak"] = L.T("Flatpak kurulu değil.");

        return state;
    }

    /// <summary>
    /// LC_ALL=C keeps tool output in the untranslated default locale that the parsers read. It is
    /// passed to the queries but not to the install calls.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CLocale = new Dictionary<string, string> { ["LC_ALL"] = "C" };

    public async Task<InstallResult> InstallAsync(ProgramEntry entry, CancellationToken ct)
    {
        switch (entry.Source)
        {
            case "apt":
            {
                // The apt install runs elevated through env, using the arguments built by
                // AptInstallArgs, with a 30 minute limit. Failures are worded by
                // UpdatesModule.DescribeAptFailure.
                var r = await _s.Privileged.RunAsync("env", LinuxProgramRules.AptInstallArgs(entry.Id), ct,
                    timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                return r.Success
                    ? new(true, L.T("Kuruldu (apt)."))
                    : new(false, Vallevan.Linux.Modules.UpdatesModule.DescribeAptFailure(r));
            }
            case "snap":
            {
                var r = await _s.Privileged.RunAsync("snap", LinuxProgramRules.SnapInstallArgs(entry), ct,
                    timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                return r.Success ? new(true, L.T("Kuruldu (snap).")) : new(false, r.ErrorSummary);
            }
            case "flatpak":
            {
                // Flatpak installs run without elevation, through the same runner as the queries.
                var r = await _s.Commands.RunAsync("flatpak", LinuxProgramRules.FlatpakInstallArgs(entry), ct,
                    timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                return r.Success ? new(true, L.T("Kuruldu (flatpak).")) : new(false, r.ErrorSummary);
            }
            default:
                // Any source other than apt, snap or flatpak fails immediately without running a
                // command.
                return new(false, L.T("Bu program Linux'ta kurulamaz."));
        }
    }
}
