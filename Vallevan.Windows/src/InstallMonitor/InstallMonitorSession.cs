/*
 * Runs one watched install from start to finish. The installer string is first checked by
 * InstallerCommands, then the watched scope is snapshotted, the installer is run, and the same
 * scope is snapshotted again. The two snapshots are diffed, and the changes are matched against
 * the current program list. A log is saved only when at least one program matches. Each early exit
 * returns InstallMonitorResult.Fail with whatever run and change data exist at that point. After a
 * successful save, an entry is appended to the optional journal.
 */
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// One guided install: snapshot, run the vendor installer with its own window,
/// snapshot again, match the new programs, store a log.
/// </summary>
public sealed class InstallMonitorSession
{
    private readonly IInstallSnapshotSource _snapshots;
    private readonly IInstallerRunner _runner;
    private readonly InstallLogStore _store;
    private readonly Func<IReadOnlyList<InstalledProgram>> _readPrograms;
    private readonly Func<string, bool> _fileExists;
    /// <summary>
    /// Both snapshots use this same scope, so the diff compares like with like.
    /// </summary>
    private readonly InstallWatchScope _scope;
    private readonly InstallMonitorOptions _options;

    public InstallMonitorSession(
        IInstallSnapshotSource snapshots,
        IInstallerRunner runner,
        InstallLogStore store,
        Func<IReadOnlyList<InstalledProgram>> readPrograms,
        Func<string, bool> fileExists,
        InstallWatchScope scope,
        InstallMonitorOptions? options = null)
    {
        _snapshots = snapshots;
        _runner = runner;
        _store = store;
        _readPrograms = readPrograms;
        _fileExists = fileExists;
        _scope = scope;
        // A null options argument becomes defaults, so Time is never null here; Journal may still
        // be null.
        _options = options ?? new InstallMonitorOptions();
    }

    /// <summary>The wording for a refusal; null when <paramref name="installer"/> is OK.</summary>
    public string? Check(string installer) => InstallerCommands.For(installer, _fileExists).Failed;

    public async Task<InstallMonitorResult> RunAsync(
        string installer, IProgress<InstallMonitorProgress>? progress, CancellationToken ct)
    {
        // A null command means the installer was refused, and the method returns before any
        // snapshot is taken.
        var (command, error) = InstallerCommands.For(installer, _fileExists);
        if (command is null) return InstallMonitorResult.Fail(error);

        // This time is read before the first snapshot, so StartedAt includes the time spent
        // snapshotting.
        var started = _options.Time.GetUtcNow();

        progress?.Report(new(InstallMonitorStage.Before,
            L.T("Kurulumdan önceki durum kaydediliyor…")));
        var before = await _snapshots.TakeAsync(
            _scope, new Progress<string>(t => progress?.Report(new(InstallMonitorStage.Before, L.T($"Kurulumdan önce: {t}")))), ct).ConfigureAwait(false);

        progress?.Report(new(InstallMonitorStage.Installing, L.T("Kurulum çalışıyor; kurulum penceresindeki adımları tamamlayın. Vallevan, kurulum ve açtığı bütün alt süreçler bitene kadar bekler.")));
        var run = await _runner.RunAsync(
            command, new Progress<string>(t => progress?.Report(new(InstallMonitorStage.Installing, t))), ct).ConfigureAwait(false);
        // If the installer never started, the method returns here, with no after-snapshot and no
        // changes in the result.
        if (!run.Started)
            return InstallMonitorResult.Fail(run.Error ?? L.T("Kurulum başlatılamadı."), run: run);

        progress?.Report(new(InstallMonitorStage.After,
            L.T("Kurulumdan sonraki durum kaydediliyor…")));
        var after = await _snapshots.TakeAsync(
            _scope, new Progress<string>(t => progress?.Report(new(InstallMonitorStage.After, L.T($"Kurulumdan sonra: {t}")))), ct).ConfigureAwait(false);

        progress?.Report(new(InstallMonitorStage.Saving, L.T("Değişiklikler karşılaştırılıyor…")));
        var changes = InstallDiffer.Compare(before, after);
        // The program list is read only now, after the second snapshot, so it reflects the state
        // after the install.
        var programs = InstallLogMatcher.Find(changes, _readPrograms(), command.Installer);
        var cancelled = InstallerCommands.Judge(run).Cancelled;

        // No log is kept unless a program matched, even when files changed. The message is chosen
        // in this order: cancelled, timed out, nothing changed, and otherwise changes with no
        // Uninstall entry. For example, a run that is not judged cancelled but timed out gets the
        // timed-out message, whatever the diff holds.
        if (programs.Count == 0)
        {
            return InstallMonitorResult.Fail(
                cancelled
                    ? L.T("Kurulum iptal edildi; yeni bir program kaydı oluşmadı.")
                    : run.TimedOut
                        ? L.T("Kurulum uzun süredir bitmedi; penceresi hâlâ açık olabilir. Yeni bir program kaydı bulunamadı, kayıt tutulmadı.")
                        : changes.IsEmpty
                            ? L.T("Kurulum bitti ama izlenen yerlerde hiçbir şey değişmedi; kayıt tutulmadı.")
                            : L.T("Kurulum bitti ama yeni bir program kaydı (Uninstall girdisi) oluşmadı: taşınabilir bir program ya da Store uygulaması olabilir. Bağlanacak program olmadığı için kayıt tutulmadı."),
                run: run, changes: changes);
        }

        // This one timestamp feeds both the log Id and FinishedAt.
        var finished = _options.Time.GetUtcNow();
        var log = new InstallLog
        {
            Id = InstallLogStore.NewId(finished, command.Installer),
            Installer = command.Installer,
            StartedAt = started,
            FinishedAt = finished,
            Programs = programs.ToList(),
            Changes = changes,
            Truncated = before.Truncated || after.Truncated,
            ExitCode = run.ExitCode,
        };

        // Only IO and access errors become a failed result; any other exception leaves the method.
        // When the save fails, no journal entry is written.
        try { _store.Save(log); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstallMonitorResult.Fail(L.T($"Kurulum kaydı yazılamadı: {ex.Message}"), run, changes);
        }

        WriteJournal(log);
        return new InstallMonitorResult(true, Summary(log), log, run, changes);
    }

    /// <summary>The result banner text; pure so its exit-code branches are testable.</summary>
    public static string Summary(InstallLog log)
    {
        // With no primary program, the name falls back to the installer's file name.
        var name = log.Primary?.DisplayName ?? WinPath.FileName(log.Installer);
        var text = log.Primary?.Updated == true
            ? L.T($"Vallevan, {name} güncellemesini izledi; eklenenler: {InstallLogPlanner.Counts(log.Changes)}. Programı Vallevan ile kaldırırken bu kayıt da kullanılır.")
            : L.T($"Vallevan, {name} kurulumunu izledi; eklenenler: {InstallLogPlanner.Counts(log.Changes)}. Programı Vallevan ile kaldırırken bu kayıt da kullanılır.");
        // Every program after the first is listed as an extra install.
        if (log.Programs.Count > 1)
            text += " " + L.T($"Bu kurulum başka programlar da ekledi: {string.Join(", ", log.Programs.Skip(1).Select(p => p.DisplayName))}. Program Kaldırıcı'da \"Birlikte kuruldu\" olarak görünürler.");
        // The Truncated flag was set when either snapshot was truncated.
        if (log.Truncated)
            text += " " + L.T("İzlenen yerlerde çok fazla dosya vardı; kayıt eksik olabilir.");
        // 1641 and 3010 are successful exits that ask for a restart.
        if (log.ExitCode is { } code && code is not (0 or 1641 or 3010))
            text += " " + L.T($"Kurulum {code} koduyla bitti.");
        else if (log.ExitCode is 1641 or 3010)
            text += " " + L.T("Kurulum bilgisayarın yeniden başlatılmasını istiyor.");
        // For example, an exit code of 5 adds "ended with code 5", 3010 adds the restart note, and
        // null or 0 adds nothing.
        return text;
    }

    /// <summary>
    /// Nothing is written when the options carry no journal.
    /// </summary>
    private void WriteJournal(InstallLog log)
    {
        var journal = _options.Journal;
        if (journal is null) return;
        var name = log.Primary?.DisplayName ?? WinPath.FileName(log.Installer);
        // Marked not reversible because Vallevan only watched the install; undoing it means
        // uninstalling the program.
        journal.Append(new JournalEntry
        {
            Id = ChangeJournal.NewId(),
            At = _options.Time.GetUtcNow(),
            ModuleId = "uninstall",
            ModuleName = _options.ModuleName,
            FindingId = log.Primary?.Id,
            ActionId = "kurulumu-izle",
            Title = L.T($"Kurulum izlendi: {name} ({InstallLogPlanner.Counts(log.Changes)})"),
            Kind = ChangeKind.Other,
            Success = true,
            Message = log.Installer,
            Reversible = false,
            UndoNote = L.T("Kurulumu Vallevan yapmadı, yalnızca izledi. Programı Program Kaldırıcı'dan Vallevan ile kaldırın: kurulum kaydındaki eklenenler de silinir."),
        });
    }
}
