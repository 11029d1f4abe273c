using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Sağ tık menüsü modülü: Gezgin'in sağ tık menüsüne eklenen kabuk uzantılarını
/// (ShellEx) ve komutları listeler; devre dışı bırakma / etkinleştirme, bozuk
/// girdileri silme, konumu açma ve yedekleri gösterme eylemleri sunar. Her
/// değişiklikten önce ilgili anahtar <see cref="RegistryBackup"/> ile dışa
/// aktarılır. Windows'un yerleşik girdilerine ve Vallevan'ın kendi verb'lerine
/// dokunulmaz.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ContextMenuModule : CareModuleBase
{
    // Eylem kimlikleri — GetActions ile RunActionAsync arasında tek doğruluk kaynağı.
    private const string ActionToggle = "toggle";
    private const string ActionDelete = "delete";
    private const string ActionReveal = "reveal";
    private const string ActionShowBackups = "show-backups";

    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    private readonly RegistryBackup _backup;
    private readonly RegistryEditor _editor;

    public ContextMenuModule(
        PlatformServices services,
        IRegistry registry,
        KnownFolders folders)
    {
        _registry = registry;
        _folders = folders;
        // The exporter and the editor share one directory, so the backups it shows are the ones
        // actions write.
        var backupDir = RegistryBackup.DefaultDirectory(services.Paths);
        _backup = new RegistryBackup(backupDir, services.Commands);
        _editor = new RegistryEditor(registry, services.Privileged, backupDir);
    }

    public override string Id => "contextmenu";

    public override string Name => L.T("Sağ Tık Menüsü");

    public override string Description => L.T(
        "Gezgin'in sağ tık menüsüne eklenen girdileri (kabuk uzantıları ve komutlar) listeler; " +
        "devre dışı bırakıp geri açmanızı, bozuk girdileri silmenizi sağlar. " +
        "Windows'un kendi girdilerine dokunulmaz.");

    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>
    /// This module stays out of quick care, and nothing here is selected or fixed automatically.
    /// </summary>
    public override bool IncludedInQuickCare => false;

    public override bool SupportsFix => false;

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress,
        List<string> warnings,
        CancellationToken ct) =>
        Task.Run<IReadOnlyList<Finding>>(() =>
        {
            progress?.Report(new ScanProgress(L.T("Kabuk uzantıları ve komutlar"), 0.2));

            var scanner = new ContextMenuScanner(
                _registry, FileProbe.Real(), ReadVersionInfo, _folders.SystemRoot);
            var entries = scanner.Scan(ct);

            progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));

            // Rows are ordered by scope rank, then by kind, then by display name, case-insensitive
            // in the current culture. This keeps entries from the same scope together.
            return entries
                .OrderBy(e => ContextMenuRules.ScopeOrder(e.Scope))
                .ThenBy(e => e.Kind)
                .ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(ToFinding)
                .ToList();
        }, ct);

    /// <summary>
    /// Dosyanın VersionInfo alanlarını okur; okunamazsa null döner. Bozuk dosya
    /// diğer satırları durdurmasın diye hata fırlatmaz.
    /// </summary>
    private static FileVersionSummary? ReadVersionInfo(string path)
    {
        // Only I/O, access and argument errors are swallowed. Any other exception propagates and
        // fails the whole scan.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return new FileVersionSummary(info.CompanyName, info.ProductName, info.FileDescription);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private Finding ToFinding(ContextMenuEntry e)
    {
        var detailParts = new List<string> { L.T($"Tür: {e.KindLabel}") };
        if (e.Clsid is not null)
        {
            detailParts.Add($"CLSID: {e.Clsid}");
        }
        if (e.DllPath is not null)
        {
            detailParts.Add(e.Is32Bit
                ? L.T($"DLL: {e.DllPath} (yalnızca 32 bit kayıt; 64 bit Gezgin yüklemez)")
                : $"DLL: {e.DllPath}");
        }
        if (e.Command is not null)
        {
            detailParts.Add(L.T($"Komut: {e.Command}"));
        }
        // Empty or null parts are dropped. For example, Company "X" with a null Product gives "X",
        // and two empty parts add nothing.
        var company = string.Join(" — ", new[] { e.Company, e.Product }.Where(s => !string.IsNullOrEmpty(s)));
        if (company.Length > 0)
        {
            detailParts.Add(company);
        }
        // The raw key name is shown only when it differs from the display name, so the row has no
        // duplicate text.
        if (!e.DisplayName.Equals(e.Name, StringComparison.Ordinal))
        {
            detailParts.Add(L.T($"Anahtar: {e.Name}"));
        }
        var stateText = e.Enabled ? L.T("etkin") : L.T("devre dışı");
        detailParts.Add(e.Extended ? L.T($"Durum: {stateText} (yalnızca Shift + sağ tık)") : L.T($"Durum: {stateText}"));

        if (e.Broken)
        {
            detailParts.Add(L.T($"Bozuk sağ tık girdisi: {e.BrokenReason}"));
        }

        if (ContextMenuRules.IsVallevanVerb(e.Name))
        {
            detailParts.Add(L.T(
                "Vallevan'ın kendi girdisi; Ayarlar › Kurulum'dan açılıp kapatılır."));
        }
        else if (e.Protected)
        {
            detailParts.Add(L.T("Windows'un yerleşik girdisi; Vallevan dokunmaz."));
        }

        // Only broken entries that Vallevan may touch are raised to Warning. CanFix stays false to
        // match SupportsFix, and changes go through the actions instead. Machine-wide entries are
        // marked as needing elevation.
        return new Finding
        {
            Id = e.Id,
            ModuleId = Id,
            Group = ContextMenuRules.ScopeLabel(e.Scope),
            Title = e.DisplayName,
            Detail = string.Join(" · ", detailParts),
            Path = e.Location,
            Severity = e.Broken && !e.Protected ? Severity.Medium : Severity.Info,
            SelectedByDefault = false,
            CanFix = false,
            RequiresElevation = e.Root == RegistryRoot.LocalMachine,
            Payload = e
        };
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not ContextMenuEntry e)
        {
            return Array.Empty<FindingAction>();
        }
        var actions = new List<FindingAction>();
        // Protected entries get only reveal and show-backups, never toggle or delete.
        if (!e.Protected)
        {
            // Shell extensions are toggled through the Blocked list rather than their own key.
            // That is why elevation depends on BlockedInMachine and not on Root.
            if (e.Kind == ContextMenuEntryKind.ShellExtension)
            {
                // CLSID'si bilinmeyen kabuk uzantısı açılıp kapatılamaz; böyle bir
                // girdide eylem sunulmaz.
                if (e.Clsid is not null)
                {
                    actions.Add(new FindingAction(
                        ActionToggle,
                        e.Enabled ? L.T("Devre dışı bırak") : L.T("Etkinleştir"),
                        // Makine genelinde engellenmiş uzantıyı etkinleştirmek yükseltme ister.
                        IsDestructive: false,
                        RequiresElevation: !e.Enabled && e.BlockedInMachine));
                }
            }
            else
            {
                // Verbs are toggled in their own key, so elevation follows the key's root.
                actions.Add(new FindingAction(
                    ActionToggle,
                    e.Enabled ? L.T("Devre dışı bırak") : L.T("Etkinleştir"),
                    RequiresElevation: e.Root == RegistryRoot.LocalMachine));
            }

            // Delete is offered only for broken entries. DeleteAsync enforces the same rule again.
            if (e.Broken)
            {
                // Yalnızca bozuk girdiler silinebilir; HKLM girdileri yükseltme ister.
                actions.Add(new FindingAction(
                    ActionDelete,
                    L.T("Sil"),
                    IsDestructive: true,
                    RequiresElevation: e.Root == RegistryRoot.LocalMachine));
            }
        }
        // Reveal is offered only with a target path. RunActionAsync assumes this.
        if (!string.IsNullOrEmpty(e.TargetPath))
        {
            actions.Add(new FindingAction(ActionReveal, L.T("Konumu aç"), RequiresElevation: false));
        }
        actions.Add(new FindingAction(
            ActionShowBackups, L.T("Yedekleri göster"), RequiresElevation: false));
        return actions;
    }

    public override async Task<ActionResult> RunActionAsync(
        Finding finding,
        FindingAction action,
        CancellationToken ct)
    {
        // Show-backups is handled before the payload check, so it works for any finding, even one
        // without a ContextMenuEntry.
        if (action.Id == ActionShowBackups)
        {
            return ShowBackups();
        }
        if (finding.Payload is not ContextMenuEntry e)
        {
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));
        }
        if (action.Id == ActionReveal)
        {
            // The null-forgiving operator relies on GetActions offering reveal only when
            // TargetPath is non-empty. Reveal is also allowed for protected and Vallevan entries,
            // because it is checked before those guards.
            return ShellLauncher.RevealInExplorer(e.TargetPath!);
        }
        // This is checked before Protected, so Vallevan's own verbs get their specific message even
        // if they are also marked protected.
        if (ContextMenuRules.IsVallevanVerb(e.Name))
        {
            return ActionResult.Fail(L.T(
                "Vallevan'ın kendi girdisi; Ayarlar › Kurulum'dan açılıp kapatılır."));
        }
        if (e.Protected)
        {
            return ActionResult.Fail(L.T("Windows'un yerleşik girdisi; değiştirilmez."));
        }
        return action.Id switch
        {
            ActionToggle when e.Kind == ContextMenuEntryKind.ShellExtension
                => await ToggleExtensionAsync(e, ct).ConfigureAwait(false),
            ActionToggle => await ToggleVerbAsync(e, ct).ConfigureAwait(false),
            ActionDelete => await DeleteAsync(e, ct).ConfigureAwait(false),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")),
        };
    }

    /// <summary>Değişikliğin ne zaman görüneceğini anlatan not.</summary>
    private static string AppliesNote => L.T(
        "Gezgin bunu yeni açılan pencerelerde uygular; hemen görmek için " +
        "Onarım Araçları › Explorer'ı yeniden başlat.");

    private async Task<ActionResult> ToggleExtensionAsync(ContextMenuEntry e, CancellationToken ct)
    {
        if (e.Clsid is null)
        {
            return ActionResult.Fail(L.T("Bu girdinin CLSID'si okunamadı; açılıp kapatılamaz."));
        }
        // The same subkey path is used under both HKCU and HKLM.
        const string blockedKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions\\Blocked";

        if (e.Enabled)
        {
            // Disabling only writes to the current user's Blocked list, so only that key is backed
            // up. If the key does not exist yet, BackupAsync returns null and the write goes ahead
            // with no backup, since there is nothing to export.
            var backup = await BackupAsync(RegistryRoot.CurrentUser, blockedKey, ct).ConfigureAwait(false);
            if (backup is not null)
            {
                return ActionResult.Fail(backup);
            }
            var fail = await _editor.SetValueAsync(
                RegistryRoot.CurrentUser, blockedKey, e.Clsid, string.Empty,
                RegistryValueType.String, ct).ConfigureAwait(false);
            return fail is null
                ? ActionResult.Ok(L.T("Devre dışı bırakıldı (bu kullanıcı için engellenenler listesine yazıldı).") +
                                  " " + AppliesNote, rescanSuggested: true)
                : ActionResult.Fail(fail);
        }

        // Etkinleştirme: CLSID hem kullanıcının hem makinenin engellenenler
        // listesinden silinir. Hiçbirinde yoksa girdi zaten etkindir.
        var deletions = new List<RegistryDeletion>();
        // The CLSID can be blocked for the user, for the machine, or both. Removing it from only
        // one list would leave the extension blocked.
        if (_registry.ValueExists(RegistryRoot.CurrentUser, blockedKey, e.Clsid))
        {
            deletions.Add(new RegistryDeletion(RegistryRoot.CurrentUser, blockedKey, e.Clsid));
        }
        // Deleting from the machine list needs elevation. GetActions asks for it only when
        // BlockedInMachine is set, so this check relies on that flag matching the registry.
        if (_registry.ValueExists(
                RegistryRoot.LocalMachine, blockedKey, e.Clsid))
        {
            deletions.Add(new RegistryDeletion(RegistryRoot.LocalMachine, blockedKey, e.Clsid));
        }
        // Nothing was changed here, yet the result is still Ok with restartRequired. The caller
        // treats it like a successful toggle.
        if (deletions.Count == 0)
        {
            return ActionResult.Ok(
                L.T("Girdi zaten engellenenler listesinde değil; yeniden tarayın."),
                rescanSuggested: true);
        }
        // Every affected Blocked key is exported before any deletion runs. One failed export
        // aborts the whole action, so no list is left changed.
        foreach (var d in deletions)
        {
            var backup = await BackupAsync(d.Root, d.Key, ct).ConfigureAwait(false);
            if (backup is not null)
            {
                return ActionResult.Fail(backup);
            }
        }
        // Both the user and machine deletions go in one call. On failure only the first error is
        // reported, even if there are several.
        var outcome = await _editor.DeleteAsync(deletions, ct).ConfigureAwait(false);
        return outcome.Success
            ? ActionResult.Ok(L.T("Etkinleştirildi.") + " " + AppliesNote, true)
            : ActionResult.Fail(outcome.Errors[0]);
    }

    private async Task<ActionResult> ToggleVerbAsync(ContextMenuEntry e, CancellationToken ct)
    {
        // The verb key is backed up before either branch, so enabling and disabling both leave an
        // export behind.
        var backup = await BackupAsync(e.Root, e.Key, ct).ConfigureAwait(false);
        if (backup is not null)
        {
            return ActionResult.Fail(backup);
        }
        if (e.Enabled)
        {
            // Devre dışı bırakmak bir silme değildir: LegacyDisable değeri yazılır,
            // anahtar aynen kalır; etkinleştirme yalnızca bu değeri siler.
            const string DisableValue = "LegacyDisable";
            var fail = await _editor.SetValueAsync(
                e.Root, e.Key, DisableValue, string.Empty, RegistryValueType.String, ct).ConfigureAwait(false);
            return fail is null
                ? ActionResult.Ok(L.T("Devre dışı bırakıldı (LegacyDisable).") + " " + AppliesNote, true)
                : ActionResult.Fail(fail);
        }
        // Enabling removes only the LegacyDisable value. The verb key and its other values stay as
        // they were.
        var outcome = await _editor.DeleteAsync(
            new[] { new RegistryDeletion(e.Root, e.Key, "LegacyDisable") }, ct).ConfigureAwait(false);
        return outcome.Success
            ? ActionResult.Ok(L.T("Etkinleştirildi.") + " " + AppliesNote, true)
            : ActionResult.Fail(outcome.Errors[0]);
    }

    /// <summary>
    /// Bozuk bir sağ tık girdisini siler (yalnızca bozuk olanlar — çalışan bir
    /// girdi devre dışı bırakılır). Silmeden önce girdi anahtarı
    /// <see cref="RegistryBackup"/> üzerinden yedekleme klasörüne dışa aktarılır.
    /// </summary>
    private async Task<ActionResult> DeleteAsync(ContextMenuEntry e, CancellationToken ct)
    {
        // This repeats the rule from GetActions. RunActionAsync can receive any action id, so the
        // check cannot depend on which buttons were offered.
        if (!e.Broken)
        {
            // Geri çevirilemez değişiklik yalnızca bozuk girdiler için serbesttir.
            return ActionResult.Fail(L.T("Yalnızca bozuk girdiler silinir; çalışan bir girdiyi devre dışı bırakın."));
        }

        var backup = await BackupAsync(e.Root, e.Key, ct).ConfigureAwait(false);
        if (backup is not null)
        {
            return ActionResult.Fail(backup);
        }

        // No value name is passed here, unlike the toggle deletions, which each name a single
        // value.
        var outcome = await _editor.DeleteAsync(
            new[] { new RegistryDeletion(e.Root, e.Key, null) }, ct).ConfigureAwait(false);
        if (!outcome.Success)
        {
            return ActionResult.Fail(outcome.Errors[0]);
        }

        return ActionResult.Ok(L.T(
            $"Girdi silindi: {e.Location}. Yedek: {_backup.Directory}"), rescanSuggested: true);
    }

    /// <summary>
    /// Kökteki <paramref name="key"/> varsa dışa aktarır. Dışa aktarma başarısız
    /// olursa hata iletisi döner ve değişiklik yapılmamalıdır. Anahtar yoksa ya
    /// da yedek alındıysa null döner.
    /// </summary>
    private async Task<string?> BackupAsync(RegistryRoot root, string key, CancellationToken ct)
    {
        // A missing key counts as success (null). Callers then change the registry without an
        // export.
        if (!_registry.KeyExists(root, key))
        {
            return null;
        }
        var path = await _backup.ExportAsync(root, key, ct).ConfigureAwait(false);
        // A null path from ExportAsync means the export failed. The message is returned so the
        // caller stops before changing anything.
        return path is null ? L.T("Yedek alınamadı (reg export başarısız); güvenlik için değiştirilmedi.") : null;
    }

    private ActionResult ShowBackups()
    {
        // CreateDirectory does nothing if the folder already exists, so repeated calls are
        // harmless.
        try
        {
            // Dizin ilk yazmada oluşturulur; henüz yedek yoksa da Gezgin
            // açabilsin diye burada oluşturulur.
            Directory.CreateDirectory(_backup.Directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ActionResult.Fail(L.T($"Yedek klasörü açılamadı: {ex.Message}"));
        }
        return ShellLauncher.OpenFolder(_backup.Directory);
    }
}
