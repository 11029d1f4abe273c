using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// How far a batch of installs has got: how many are done, of how many, and the item at hand.
/// </summary>
public sealed record MigrationProgress(int Done, int Total, ImportItem Current);

/// <summary>
/// Export the installed programs to a file; read a file back and install what a machine is missing.
/// <para>
/// It is not an upgrader and not a program manager. It only moves "these were installed" from one computer to
/// another, and every install it performs is logged and offered for uninstall. Nothing leaves this machine:
/// the file is written locally and you take it where you like.
/// </para>
/// </summary>
public sealed class ProgramMigrationModule : CareModuleBase
{
    public const string ModuleId = "migration";

    private readonly IProgramMigrator _migrator;

    /// <summary>What the listing does and does not contain, for the UI to show where the choice is made.</summary>
    public static string PrivacyNote => L.T("Dosyaya yalnızca program adları, sürümleri ve kaynakları yazılır; makine adı, kullanıcı adı ya da seri numarası yazılmaz. Vallevan dosyayı hiçbir yere göndermez.");

    public ProgramMigrationModule(IProgramMigrator migrator)
    {
        _migrator = migrator;
    }

    public override string Id => ModuleId;

    public override string Name => L.T("Program Taşıma");

    public override string Description => L.T("Kurulu programların listesini bir dosyaya yazar; başka bir bilgisayarda o dosyadan eksikleri seçip kurar. Windows'ta winget, Linux'ta APT / snap / flatpak.");

    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    public IProgramMigrator Migrator => _migrator;

    /// <summary>What is installed on this machine, asked of its package managers.</summary>
    public Task<ProgramList> ExportAsync(IProgress<string>? progress, CancellationToken ct)
        => _migrator.ExportAsync(progress, ct);

    /// <summary>
    /// Works out, on this machine, what a listing still needs installed. Asks the package managers what they
    /// already have, so entries already here stay off the list and cannot be asked for.
    /// </summary>
    public async Task<ImportPlan> PlanAsync(ProgramList list, CancellationToken ct)
    {
        // Reading what is already installed first keeps the plan from offering duplicates of
        // present programs.
        InstalledState state = await _migrator.ReadInstalledAsync(list, ct).ConfigureAwait(false);
        return ImportPlanner.Plan(list, state);
    }

    /// <summary>
    /// Installs what is asked for, and records each attempt in the change log so it can be taken back.
    /// <para>
    /// Sequential; the cancellation token is checked before each item.
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<(ImportItem Item, InstallResult Result)>> InstallAsync(IReadOnlyList<ImportItem> items, CareEngine? engine,
        IProgress<MigrationProgress>? progress, CancellationToken ct)
    {
        // Items that cannot be installed are dropped first, so Total in progress counts only real
        // attempts.
        List<ImportItem> todo = items.Where(i => i.CanInstall).ToList();
        List<(ImportItem Item, InstallResult Result)> results = new(todo.Count);

        for (int i = 0; i < todo.Count; i++)
        {
            // Cancellation is checked between items, never inside one, so a started install runs
            // to its end or its own cancellation.
            ct.ThrowIfCancellationRequested();
            ImportItem item = todo[i];
            // Done is reported before the install, so with three items the steps read 0/3, 1/3,
            // 2/3 and then 3/3 after the loop.
            progress?.Report(new MigrationProgress(i, todo.Count, item));

            InstallResult result;
            try
            {
                result = await _migrator.InstallAsync(item.Entry, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result = new InstallResult(false, ex.Message);
            }

            results.Add((item, result));
            // Every attempt, failed ones too, is journalled, and each is marked not reversible;
            // engine may be null, then nothing is recorded.
            engine?.RecordChange(this, InstallTitle(item.Entry, result.Success), result.Success, result.Message,
                InstallUndo());
        }

        // The final 3/3 report is skipped for an empty batch because there is no current item to
        // name.
        if (todo.Count > 0)
        {
            progress?.Report(new MigrationProgress(todo.Count, todo.Count, todo[^1]));
        }
        return results;
    }

    /// <summary>The journal line for one install.</summary>
    public static string InstallTitle(ProgramEntry e, bool success)
        => success ? L.T($"{e.Label} kuruldu ({e.Source})") : L.T($"{e.Label} kurulamadı ({e.Source})");

    /// <summary>An install is never taken back from here; its own uninstaller is the correct place to do that.</summary>
    public static UndoInfo InstallUndo()
        => UndoInfo.NotReversible(L.T("Kaldırmak için Program Kaldırıcı'yı kullanın."), null, ChangeKind.Package);

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress,
        List<string> warnings, CancellationToken ct)
    {
        // Scan progress strings are wrapped into ScanProgress only when someone listens.
        ProgramList list = await _migrator.ExportAsync(
            progress is null ? null : new Progress<string>(m => progress.Report(new ScanProgress(m))), ct).ConfigureAwait(false);
        warnings.AddRange(list.Notes);
        return ToFindings(list);
    }

    /// <summary>One finding per installed program, grouped by the manager that manages it.</summary>
    public static IReadOnlyList<Finding> ToFindings(ProgramList list)
    {
        List<Finding> findings = new();

        // Sorted by source ordinally, then by label ignoring case, so the same machine always
        // lists in the same order.
        foreach (ProgramEntry e in list.Programs.OrderBy(p => p.Source, StringComparer.Ordinal).ThenBy(p => p.Label, StringComparer.OrdinalIgnoreCase))
        {
            findings.Add(new Finding
            {
                Id = e.Key,
                ModuleId = ModuleId,
                Group = ProgramSources.DisplayName(e.Source),
                Title = e.Label,
                Detail = string.Join(" · ", new[]
                {
                    e.Label != e.Id ? e.Id : null,
                    VersionText(e.Version),
                    e.Origin,
                    e.Channel,
                    e.Classic ? L.T("klasik") : null,
                }.Where(x => x is not null)),
                CanFix = false,
                SelectedByDefault = false,
            });
        }

        // Manual programs get a "manual:" prefix on their id so they cannot collide with a package
        // key.
        foreach (ManualProgram m in list.Manual)
        {
            findings.Add(new Finding
            {
                Id = "manual:" + m.Name,
                ModuleId = ModuleId,
                Group = L.T("Elle kurulmalı"),
                Title = m.Name,
                Detail = string.Join(" · ", new[] { VersionText(m.Version), m.Note }.Where(x => x is not null)),
                CanFix = false,
                SelectedByDefault = false,
            });
        }

        return findings;
    }

    /// <summary>"sürüm …" for a known version, nothing otherwise.</summary>
    private static string? VersionText(string? version)
        => version is null ? null : L.T($"sürüm {version}");

    /// <summary>One line on how much was found: "12 APT paketi, 3 winget paketi, 2 snap".</summary>
    public static string Summary(ProgramList list)
    {
        List<string> parts = ProgramSources.All
            .Select(s => new { Source = s, Count = list.CountOf(s) })
            .Where(x => x.Count > 0)
            .Select(x => x.Source switch
            {
                "apt" => L.T($"{x.Count} APT paketi"),
                "snap" => L.T($"{x.Count} snap"),
                "flatpak" => L.T($"{x.Count} flatpak"),
                _ => L.T($"{x.Count} winget paketi"),
            })
            .ToList();

        if (list.Manual.Count > 0)
        {
            parts.Add(L.T($"{list.Manual.Count} elle kurulmalı"));
        }

        // An empty list, with no manual programs either, yields one sentence instead of an empty
        // string.
        return parts.Count == 0
            ? L.T("Paket yöneticisiyle kurulmuş program bulunamadı.")
            : string.Join(", ", parts);
    }
}
