/*
 * Audits the sandbox permissions of installed Flatpak apps and narrows the broad ones for the
 * current user through the flatpak command. A scan lists the apps, reads each app's effective
 * permissions, and turns FlatpakAudit's assessment into findings that carry the app's
 * restore-store entry. A fix re-reads the permissions and the user overrides, plans the narrowing,
 * and saves the planned changes to the restore store before it runs flatpak override. Afterwards
 * it reads the permissions again to check the result. The restore action removes those changes
 * through PlanUndo, then drops the app's entry from the same JSON store.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Flatpak uygulamalarının <b>korumalı alan izinlerini</b> denetler ve seçilenleri daraltır.
///
/// Geniş izinler (tüm dosya sistemi, ev dizini, tüm aygıtlar, ana makinede komut çalıştırma)
/// <see cref="FlatpakAudit"/> ile değerlendirilir; daraltma yalnızca geçerli kullanıcı için yapılır.
/// Değiştirmeden önce önceki hâl geri alma kaydına yazılır; kaydedilemezse hiçbir şey
/// değiştirilmez. "Geri al" yalnızca bu modülün dokunduğu ayarları geri getirir; sonradan
/// kullanıcının değiştirdiği ayarlara dokunmaz.
/// </summary>
public sealed class FlatpakPermissionsModule : CareModuleBase
{
    public const string ModuleKey = "flatpak-permissions";

    /// <summary>
    /// The action id that GetActions offers and RunActionAsync accepts; any other id is rejected.
    /// </summary>
    private const string ActionRestore = "restore";

    private readonly PlatformServices _s;
    private readonly string _storeFile;

    public FlatpakPermissionsModule(PlatformServices services)
    {
        _s = services;
        // The restore store lives in the config directory. The scan reads it, a fix adds an entry
        // before changing anything, and restore reads the entry and then removes it.
        _storeFile = Path.Combine(services.Paths.ConfigDir, "flatpak-izin-geri-al.json");
    }

    public override string Id => ModuleKey;

    public override string Name => L.T("Flatpak İzinleri");

    public override string Description => L.T(
        "Flatpak uygulamalarının korumalı alan izinlerini denetler: tüm dosya sistemi, ev dizini, " +
        "tüm aygıtlar, ana makinede komut çalıştırma. Seçtiklerinizin erişimini yalnızca sizin için " +
        "daraltır; \"Geri al\" eski hâline döndürür.");

    public override ModuleCategory Category => ModuleCategory.Protection;

    public override bool IncludedInQuickCare => false;

    public override string FixVerb => L.T("Erişimi daralt");

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // Without the flatpak command the scan returns one non-fixable status finding rather than
        // an empty list.
        if (!CommandRunner.IsAvailable("flatpak"))
        {
            return [Status(L.T("Flatpak kurulu değil"), L.T("Denetlenecek Flatpak uygulaması yok."))];
        }

        progress?.Report(new ScanProgress(L.T("Flatpak uygulamaları"), null));
        var list = await _s.Commands.RunAsync(
            "flatpak", FlatpakAudit.AppListArgs, ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // A failed listing yields no findings at all, only a warning.
        if (!list.Success)
        {
            warnings.Add(L.T($"Flatpak uygulamaları listelenemedi: {list.ErrorSummary}"));
            return [];
        }

        // Geri alma kaydı okunamazsa uyarı verilir; tarama sürer.
        var store = LoadStore(out var storeProblem);
        if (storeProblem is not null)
        {
            warnings.Add(storeProblem);
        }

        // Entries with invalid ids are dropped, because the id is later passed as a command
        // argument. DistinctBy keeps the first entry for each id, so an app listed in two
        // installations is checked only in the first.
        var apps = FlatpakAudit.ParseApps(list.StdOut)
            .Where(a => FlatpakAudit.IsValidAppId(a.Id))
            .DistinctBy(a => a.Id)
            .ToList();
        if (apps.Count == 0)
        {
            return [Status(L.T("Kurulu Flatpak uygulaması yok"), L.T("Flatpak kurulu ama hiç uygulama yok."))];
        }

        var findings = new List<Finding>();
        for (var i = 0; i < apps.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var app = apps[i];
            // The fraction is reported before the app is read. With 4 apps the reports are 0,
            // 0.25, 0.5 and 0.75, so this loop never reports 1.0.
            progress?.Report(new ScanProgress(app.DisplayName, (double)i / Math.Max(1, apps.Count)));

            var permissions = await ReadPermissionsAsync(app.Id, app.Installation, ct).ConfigureAwait(false);
            // An unreadable app is skipped with a warning, and the remaining apps are still
            // checked.
            if (permissions is null)
            {
                warnings.Add(L.T($"{app.DisplayName}: izinler okunamadı."));
                continue;
            }

            // The app's stored restore entry is passed with the assessment, so the finding
            // reflects earlier narrowing done by this module.
            findings.Add(FlatpakAudit.PermissionFinding(app, FlatpakAudit.Assess(permissions), store.Get(app.Id), Id));
        }

        return findings;
    }

    /// <summary>
    /// Status findings share one id and cannot be fixed or preselected.
    /// </summary>
    private Finding Status(string title, string detail) => new()
    {
        Id = "flatpak-none", ModuleId = Id, Group = L.T("Durum"), Title = title, Detail = detail,
        CanFix = false, SelectedByDefault = false,
    };

    /// <summary>Uygulamanın <b>efektif</b> izinleri; okunamazsa <c>null</c>.</summary>
    private async Task<FlatpakPermissions?> ReadPermissionsAsync(
        string app, string installation, CancellationToken ct)
    {
        // The installation argument makes the query target the installation the app was listed
        // from. A failed command returns null rather than throwing.
        var info = await _s.Commands.RunAsync(
            "flatpak", ["info", "--show-permissions", FlatpakAudit.InstallationArg(installation), app],
            ct, TimeSpan.FromSeconds(20)).ConfigureAwait(false);

        return info.Success ? FlatpakAudit.ParsePermissions(info.StdOut) : null;
    }

    /// <summary>
    /// Uygulamanın kullanıcı düzeyindeki <c>flatpak override</c> ayarları (<c>--show</c> çıktısı);
    /// okunamazsa <c>null</c>.
    /// </summary>
    private async Task<FlatpakKeyFile?> ReadUserOverrideAsync(string app, CancellationToken ct)
    {
        // Only user-level overrides are read. This is the state that PlanNarrow and PlanUndo
        // compare against.
        var show = await _s.Commands.RunAsync("flatpak", ["override", "--user", "--show", app],
            ct, TimeSpan.FromSeconds(20)).ConfigureAwait(false);

        return show.Success ? FlatpakKeyFile.Parse(show.StdOut) : null;
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // The payload and the app id are checked again here, because the id goes straight into
        // flatpak arguments.
        if (finding.Payload is not FlatpakPermissionCheck check || !FlatpakAudit.IsValidAppId(check.App))
        {
            return new FixOutcome(finding, false, 0, L.T("Bu bulgunun daraltılacak izni yok."));
        }

        // Uygulamanın şu anki efektif izinleri — plan bunlardan çıkarılır.
        var before = await ReadPermissionsAsync(check.App, check.Installation, ct).ConfigureAwait(false);
        if (before is null)
        {
            return new FixOutcome(finding, false, 0,
                L.T("Uygulamanın izinleri okunamadı; değiştirilmedi."));
        }

        var broad = FlatpakAudit.Assess(before).Where(r => r.Broad).ToList();
        // When nothing is broad any more, the fix reports success without writing the store or
        // running a command.
        if (broad.Count == 0)
        {
            return new FixOutcome(finding, true, 0);
        }

        // Kullanıcının mevcut ayarları; okunamazsa hiçbir şeye dokunulmaz.
        var user = await ReadUserOverrideAsync(check.App, ct).ConfigureAwait(false);
        if (user is null)
        {
            return new FixOutcome(finding, false, 0,
                L.T("Mevcut kullanıcı ayarları okunamadı; güvenlik için değiştirilmedi."));
        }

        // If the store cannot be read, LoadStore returns an empty store. Writing that store with
        // this app added would overwrite every other app's saved entry, so the fix stops instead.
        var changes = FlatpakAudit.PlanNarrow(broad, before, user);
        var store = LoadStore(out var problem);
        if (problem is not null)
        {
            return new FixOutcome(finding, false, 0, $"{problem} {L.T("Güvenlik için değiştirilmedi.")}");
        }

        // Önceki hâl, değişiklikten önce kaydedilir.
        var saved = StateFile.Write(_storeFile, store.With(check.App, changes, DateTimeOffset.Now).Serialize());
        if (saved is not null)
        {
            return new FixOutcome(finding, false, 0, L.T($"Önceki hâl kaydedilemediği için değiştirilmedi: {saved}"));
        }

        var result = await _s.Commands.RunAsync(
            "flatpak", FlatpakAudit.NarrowArgs(check.App, changes),
            ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        if (!result.Success)
        {
            return new FixOutcome(finding, false, 0, L.T($"flatpak override başarısız: {result.ErrorSummary}"));
        }

        // Sonuç yeniden okunup doğrulanır.
        var after = await ReadPermissionsAsync(check.App, check.Installation, ct).ConfigureAwait(false);
        // When the re-read fails, after is null, stillBroad is false, and the outcome is reported
        // as success.
        var stillBroad = after is not null && FlatpakAudit.Assess(after).Any(r => r.Broad);
        return stillBroad
            ? new FixOutcome(finding, false, 0, L.T("Ayar yazıldı ama erişim hâlâ açık görünüyor."))
            : new FixOutcome(finding, true, 0);
    }

    /// <summary>
    /// Geri al eylemi — yalnızca bu modülün daralttığı uygulamalarda
    /// (<see cref="FlatpakAudit.PlanUndo"/>).
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // The undo action appears only on findings whose payload says this module narrowed the
        // app.
        return finding.Payload is FlatpakPermissionCheck { NarrowedByVallevan: true }
            ? [new FindingAction(ActionRestore, L.T("Geri al"), IsDestructive: false)]
            : [];
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        if (finding.Payload is not FlatpakPermissionCheck check || action.Id != ActionRestore ||
            !FlatpakAudit.IsValidAppId(check.App))
        {
            return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }

        var store = LoadStore(out var problem);
        // Unlike the scan, restore stops when the store cannot be read, because without the entry
        // it cannot tell which changes to undo.
        if (problem is not null)
        {
            return ActionResult.Fail(problem);
        }

        // Apps that have no saved entry cannot be restored, even if their payload is marked as
        // narrowed.
        var entry = store.Get(check.App);
        if (entry is null)
        {
            return ActionResult.Fail(L.T("Bu uygulama için saklanmış önceki hâl bulunamadı."));
        }

        var user = await ReadUserOverrideAsync(check.App, ct).ConfigureAwait(false);
        if (user is null)
        {
            return ActionResult.Fail(L.T("Mevcut kullanıcı ayarları okunamadı; geri alınmadı."));
        }

        // PlanUndo compares the current user overrides with the recorded changes. It returns
        // whether a full reset is enough, the resulting key file, and the settings left alone
        // because they changed since the fix.
        var plan = FlatpakAudit.PlanUndo(user, entry.Changes);

        if (plan.Reset)
        {
            // The reset clears all of the app's user overrides.
            var cleared = await _s.Commands.RunAsync(
                "flatpak", ["override", "--user", "--reset", check.App],
                ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (!cleared.Success)
            {
                return ActionResult.Fail(L.T($"Geri alınamadı: {cleared.ErrorSummary}"));
            }
        }
        else
        {
            // Otherwise the computed key file is written directly into the user override file. Its
            // path comes from the home directory and the FLATPAK_USER_DIR and XDG_DATA_HOME
            // variables, either of which may be unset.
            var path = FlatpakAudit.UserOverridePath(
                _s.Paths.Home, check.App,
                Environment.GetEnvironmentVariable("FLATPAK_USER_DIR"),
                Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
            var saveProblem = StateFile.Write(path, plan.Result.Serialize());
            if (saveProblem is not null)
            {
                return ActionResult.Fail(L.T($"Geri alınamadı: {saveProblem}"));
            }
        }

        // The entry is removed only after the permissions are restored. A failure here becomes a
        // note in the message, not a failed result.
        var trackerProblem = StateFile.Write(_storeFile, store.Without(check.App).Serialize());
        var trackerNote = trackerProblem is null
            ? "" : " " + L.T($"(Geri alma kaydı güncellenemedi: {trackerProblem})");
        // For example, with 2 skipped settings the message says that 2 later user changes were
        // left untouched.
        var skipped = plan.Skipped.Count > 0
            ? " " + L.T($"Sonradan sizin değiştirdiğiniz {plan.Skipped.Count} ayara dokunulmadı.")
            : "";

        return ActionResult.Ok(
            L.T($"{check.Name}: önceki izinler geri getirildi.") + skipped + trackerNote, true);
    }

    /// <summary>
    /// Saklanmış önceki hâl kaydı. Okunamazsa hata metni <paramref name="error"/>'a yazılır ve
    /// boş bir kayıt döner; ne yapılacağına çağıran karar verir.
    /// </summary>
    private FlatpakRestoreStore LoadStore(out string? error)
    {
        // The error is cleared first, so a successful read always leaves the out value null.
        error = null;
        try
        {
            return FlatpakRestoreStore.Deserialize(StateFile.Read(_storeFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or NotSupportedException)
        {
            error = L.T($"Geri alma kaydı okunamadı ({_storeFile}): {ex.Message}");
            // The empty store lets the scan continue. Fix and restore check the error and stop
            // before using it.
            return new FlatpakRestoreStore(null);
        }
    }
}
