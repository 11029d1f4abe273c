/*
 * Supplies a fake program migrator so the Program Migration screen can be exercised without
 * touching the system. Exports return a fixed list after simulated progress. Reading the installed
 * state reports four packages as present and two as unavailable. Installs succeed except for one
 * entry. Every step waits on the caller's cancellation token, so cancelling during a delay ends
 * the call with a cancellation exception.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;

namespace Vallevan.App.Design;

/// <summary>
/// Program Taşıma ekranının görsel testi için sabit veri (dışa aktar / içe aktar / doğrula / kur); hiçbir şey kurulmaz.
/// </summary>
internal static class DesignMigration
{
    public static ProgramMigrationModule CreateModule() => new(new DesignProgramMigrator());

    /// <summary>
    /// Reports a linux system; only apt and snap entries say they need elevation.
    /// </summary>
    private sealed class DesignProgramMigrator : IProgramMigrator
    {
        public string Os => "linux";

        public bool NeedsElevation(ProgramEntry entry) => entry.Source is "apt" or "snap";

        public async Task<ProgramList> ExportAsync(IProgress<string> progress, CancellationToken ct)
        {
            // Each step is reported and followed by a 250 ms pause, so three messages appear over
            // about 0.75 s before the list returns.
            foreach (var step in new[] {L.T("Elle kurulmuş APT paketleri"), L.T("Snap paketleri"), L.T("Flatpak uygulamaları")})
            {
                // The null-conditional call lets a caller pass no progress sink.
                progress?.Report(step);
                await Task.Delay(250, ct).ConfigureAwait(false);
            }

            return Sample();
        }

        public async Task<InstalledState> ReadInstalledAsync(ProgramList wanted, CancellationToken ct)
        {
            await Task.Delay(400, ct).ConfigureAwait(false);
            // The version reported here, 26.04, differs from the 24.04 recorded in the exported
            // sample list.
            var state = new InstalledState
            {
                Os = "linux",
                DistroId = "ubuntu",
                DistroVersion = "26.04",
            };
            // Present packages are git, curl, build-essential and firefox, and the flatpak source
            // is registered with an empty list.
            state.Add("apt", ["git", "curl", "build-essential"]);
            state.Add("snap", ["firefox"]);
            state.Add("flatpak", []);
            // Unavailable entries are keyed "source:id", matching the google-chrome-stable and
            // com.spotify.Client entries in the sample.
            state.Unavailable["apt:google-chrome-stable"] = L.T("Bu sistemin depolarında yok; paket başka bir depodan (ör. üreticinin deposu) geliyorsa önce o depoyu ekleyin ya da elle kurun.");
            state.Unavailable["flatpak:com.spotify.Client"] = L.T("'flathub' Flatpak deposu bu sistemde ekli değil; önce depoyu ekleyin.");
            return state;
        }

        public async Task<InstallResult> InstallAsync(ProgramEntry entry, CancellationToken ct)
        {
            await Task.Delay(600, ct).ConfigureAwait(false);
            // Only the "vlc" entry fails, with a busy-package-manager message; every other entry
            // reports success without installing anything.
            return entry.Id == "vlc" ? new InstallResult(false, L.T("Başka bir paket işlemi sürüyor (ör. otomatik güncelleme); biraz sonra yeniden deneyin. (örnek veri)")) : new InstallResult(true, L.T("Kuruldu (örnek veri; hiçbir şey kurulmadı)."));
        }

        /// <summary>
        /// CreatedAt is set to three days before the current time on each call. The list mixes apt
        /// and snap entries (one with Classic set), flatpak entries with origins, and one winget
        /// entry.
        /// </summary>
        private static ProgramList Sample() => new()
        {
            CreatedAt = DateTimeOffset.Now.AddDays(-3),
            Os = "linux",
            OsName = "Ubuntu 24.04.3 LTS",
            DistroId = "ubuntu",
            DistroVersion = "24.04",
            VallevanVersion = "1.0.0",
            Programs =
            [
                new() { Source = "apt", Id = "git", Version = "1:2.43.0-1ubuntu7" },
                new() { Source = "apt", Id = "curl", Version = "8.5.0-2ubuntu10" },
                new() { Source = "apt", Id = "build-essential", Version = "12.10ubuntu1" },
                new() { Source = "apt", Id = "vlc", Version = "3.0.20-3build6" },
                new() { Source = "apt", Id = "gimp", Version = "2.10.36-3ubuntu0.24.04.1" },
                new() { Source = "apt", Id = "google-chrome-stable", Version = "140.0.7339.80-1" },
                new() { Source = "snap", Id = "firefox", Version = "143.0-1" },
                new() { Source = "snap", Id = "code", Version = "1.104.0", Classic = true },
                new() { Source = "snap", Id = "telegram-desktop", Version = "6.1.3" },
                new() { Source = "flatpak", Id = "org.gnome.Boxes", Origin = "fedora" },
                new() { Source = "flatpak", Id = "com.spotify.Client", Origin = "flathub" },
                new() { Source = "winget", Id = "Notepad++.Notepad++", Version = "8.8.5", Origin = "winget" },
            ],
            Notes = [L.T("APT: elle kurulmuş 83 paketten 23 tanesi kurulumla ya da dağıtımla geldiği (meta paketler ve bağımlılıkları), temel sistem ya da çekirdek / önyükleyici olduğu için dışarıda bırakıldı. Yöntem yaklaşıktır. (örnek veri)")],
        };
    }
}

/// <summary>
/// Settings bag passed to DesignModule. Unset optional members default to inclusion in quick care,
/// fix support with the verb "Temizle", no warnings, no fail message, no actions and an empty
/// failing-fixes map.
/// </summary>
internal sealed class DesignModuleSpec
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required ModuleCategory Category { get; init; }
    public bool IncludedInQuickCare { get; init; } = true;
    public bool SupportsFix { get; init; } = true;
    public string FixVerb { get; init; } = L.T("Temizle");
    public required string[] ProgressMessages { get; init; }
    public string[] Warnings { get; init; } = [];
    public string? FailMessage { get; init; }
    public required Func<IReadOnlyList<Finding>> Findings { get; init; }

    /// <summary>
    /// The default gives every finding an empty action list.
    /// </summary>
    public Func<Finding, IReadOnlyList<FindingAction>> Actions { get; init; } = _ => [];

    public Dictionary<string, string> FailingFixes { get; init; } = [];
}
