/*
 * Builds a Windows program list from one `winget export` run and installs missing entries one at a
 * time with `winget install`. RunExportAsync does the shared work for both ExportAsync and
 * ReadInstalledAsync. It writes the export into a fresh temporary folder, parses the JSON into
 * program entries, and reads the names winget could not match from its console output. ExportAsync
 * turns that result into a ProgramList. ReadInstalledAsync turns it into an InstalledState keyed
 * by the source "winget". The class keeps no mutable state; the winget path is looked up again on
 * every call.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Platform;
using Vallevan.Core.Update;
using Vallevan.Windows.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Migration;

/// <summary>Windows'ta kurulu programları winget ile dışa aktarır, yeni makinede kurulu olanları okur ve eksikleri kurar.</summary>
/// <remarks>
/// Liste winget export'tan çıkarılıyor. winget'ın kaynaklarında bulamadığı programlar export çıktısında bildiriliyor;
/// bunlar listeye "elle kurulmalı" olarak ekleniyor.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsProgramMigrator : IProgramMigrator
{
    /// <summary>winget export için üst süre.</summary>
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Tek bir program kurulumu için üst süre.</summary>
    /// <remarks>Bazı yükleyiciler uzun sürebildiği için süre geniş tutuldu.</remarks>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// These are set once in the constructor. The services supply the command runner, the folders
    /// are used to locate winget, and the registry is read only for the OS name.
    /// </summary>
    private readonly PlatformServices _s;
    private readonly KnownFolders _folders;
    private readonly IRegistry _registry;

    public WindowsProgramMigrator(PlatformServices services, KnownFolders folders, IRegistry registry)
    {
        _s = services;
        _folders = folders;
        _registry = registry;
    }

    public string Os => "windows";

    /// <summary>
    /// Returns false for every entry, so no install is marked as needing elevation.
    /// </summary>
    public bool NeedsElevation(ProgramEntry entry) => false;

    public async Task<ProgramList> ExportAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // The metadata is filled in before the export runs, so a failed export still returns a
        // dated list with its note. OsName is null when the registry has no ProductName.
        var list = new ProgramList
        {
            CreatedAt = DateTimeOffset.Now,
            Os = "windows",
            OsName = WindowsName(),
            VallevanVersion = AppVersion.Of(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(WindowsProgramMigrator).Assembly),
        };
        progress?.Report(L.T("winget export çalışıyor (kaynaklar sorgulanıyor)"));
        var (programs, unavailable, error) = await RunExportAsync(ct).ConfigureAwait(false);
        // On error the list keeps empty Programs and Manual collections and carries only the error
        // as a note.
        if (error is not null)
        {
            list.Notes.Add(error);
            return list;
        }
        list.Programs.AddRange(programs);
        // An unavailable name is skipped when it equals some program Id, ignoring case. For
        // example, "Foo.App" is not added to Manual if "foo.app" was exported.
        foreach (string name in unavailable.Where(n => !programs.Any(p => p.Id.Equals(n, StringComparison.OrdinalIgnoreCase))))
            list.Manual.Add(new ManualProgram { Name = name, Note = L.T("winget kaynaklarında yok (Microsoft Store dışı ya da üreticinin kendi kurucusu); elle kurulmalı.") });
        // The count comes from Manual itself. With three unmatched names, the note starts with
        // "3".
        if (list.Manual.Count > 0)
            list.Notes.Add(L.T($"{list.Manual.Count} kurulu program winget kaynaklarında bulunamadı; listede \"elle kurulmalı\" olarak duruyor."));
        return list;
    }

    public async Task<InstalledState> ReadInstalledAsync(ProgramList wanted, CancellationToken ct)
    {
        var state = new InstalledState { Os = "windows" };
        if (WingetLocator.Find(_folders) is null)
        {
            // A missing winget is recorded under the "winget" key, and no program ids are added.
            state.SourceUnavailable["winget"] = L.T("winget bulunamadı; Microsoft Store'dan \"Uygulama Yükleyici\"yi kurun.");
            return state;
        }
        // The unavailable names are not needed here. Only exported ids count as installed.
        var (programs, _, error) = await RunExportAsync(ct).ConfigureAwait(false);
        if (error is not null) state.SourceUnavailable["winget"] = error;
        else state.Add("winget", programs.Select(p => p.Id));
        return state;
    }

    /// <summary>winget export'u çalıştırır ve kurulu programları listeler.</summary>
    /// <param name="ct">Çağrıyı kesen jeton. Zaman aşımı bu değil, komutun kendi üst süresi.</param>
    /// <returns>Programlar, winget'ın kaynaklarında bulamadığı programlar, ve hata varsa sebep.</returns>
    private async Task<(IReadOnlyList<ProgramEntry> programs, IReadOnlyList<string> unavailable, string? error)> RunExportAsync(CancellationToken ct)
    {
        string? winget = WingetLocator.Find(_folders);
        if (winget is null)
            return ([], [], L.T("winget bulunamadı; program listesi çıkarılamadı. Microsoft Store'dan \"Uygulama Yükleyici\"yi kurun."));

        // export sonucu dosyaya yazıyor; dosya geçici bir klasöre alınıyor ve sonunda klasör siliniyor.
        string file = Path.Combine(Directory.CreateTempSubdirectory("vallevan-winget-").FullName, "winget-export.json");
        try
        {
            // ct cancels the run, while ExportTimeout stops it separately after five minutes.
            var result = await _s.Commands
                .RunAsync(winget, WingetCommands.ExportArgs(file), ct, ExportTimeout)
                .ConfigureAwait(false);
            // Success is judged by whether the export file exists, not by the exit code. A run
            // that wrote the file but exited with a nonzero code is still parsed.
            if (!File.Exists(file))
                return ([], [], result.TimedOut ? L.T("winget export zaman aşımına uğradı.") : $"winget export {result.ExitCode}: {result.ErrorSummary}");
            try
            {
                string json = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                // Unavailable names are searched for in stdout and stderr joined by a newline.
                return (WingetExportParser.Parse(json), WingetExportParser.ParseUnavailable(result.StdOut + "\n" + result.StdErr), null);
            }
            catch (JsonException ex)
            {
                return ([], [], L.T($"winget export dosyası okunamadı: {ex.Message}"));
            }
        }
        finally
        {
            // The whole temporary folder is deleted recursively. IO and access errors are
            // swallowed so that cleanup does not replace the result; other exceptions still
            // propagate.
            try { Directory.Delete(Path.GetDirectoryName(file)!, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public async Task<InstallResult> InstallAsync(ProgramEntry entry, CancellationToken ct)
    {
        // Only entries whose Source is exactly "winget" (ordinal, case-sensitive) can be installed
        // here.
        if (entry.Source != "winget") return new InstallResult(false, L.T("Bu program Windows'ta kurulamaz."));
        string? winget = WingetLocator.Find(_folders);
        if (winget is null) return new InstallResult(false, L.T("winget bulunamadı."));
        var result = await _s.Commands
            .RunAsync(winget, WingetCommands.InstallArgs(entry), ct, InstallTimeout)
            .ConfigureAwait(false);
        // The timeout message states 30 minutes, so it has to change along with InstallTimeout.
        return result.Success
            ? new InstallResult(true, L.T("Kuruldu (winget)."))
            : new InstallResult(false, result.TimedOut ? L.T("Kurulum 30 dakikada bitmedi; yükleyici hâlâ çalışıyor olabilir.") : $"winget {result.ExitCode}: {result.ErrorSummary}");
    }

    private string WindowsName()
    {
        string? name = _registry.GetString(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "ProductName");
        string? display = _registry.GetString(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        string? build = _registry.GetString(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        // Returns null despite the non-nullable string type when ProductName is absent.
        if (name is null) return null!;
        // ProductName Windows 10/11 ayrımını taşımıyor; derleme numarasına bakıyoruz.
        if (int.TryParse(build, out int buildNumber) && buildNumber >= 22000 && name.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
            name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        // Example: ProductName "Windows 10 Pro" with CurrentBuild "22631" becomes "Windows 11
        // Pro", and DisplayVersion "23H2" makes it "Windows 11 Pro 23H2". If the build cannot be
        // parsed, the name is left unchanged.
        return display is not null ? $"{name} {display}" : name;
    }
}
