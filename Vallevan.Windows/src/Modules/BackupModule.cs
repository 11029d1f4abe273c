/*
 * Builds a WindowsBackupProbe from the File History config files, OneDrive and shell-folder
 * registry values, and System Protection state, then hands it to WindowsBackupRules.Evaluate for
 * findings. Its only fix enables System Protection on the system drive through an elevated
 * PowerShell call. DescribeUndo marks that change as not reversible, and UndoAsync always fails
 * rather than turning protection off.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// "Bulunan yedekleme": does the PC have a backup of <i>personal files</i> at all, and if not is
/// System Protection at least on. Dosya Geçmişi, OneDrive klasör yedeği (kişisel kabuk klasörlerinden
/// biri bir OneDrive kökünün altında) and System Protection all count; see
/// <c>WindowsBackupRules.Evaluate</c> for the branch table.
///
/// The one thing this can fix is System Protection: tek bir sabit
/// <c>Enable-ComputerRestore -Drive '&lt;sürücü&gt;\\'</c> komutu, UAC sorar. Diğer bulgular yalnızca
/// elle izlenecek adımları verir. System Protection'ı açmak geri alınamaz; bkz. <see cref="UndoAsync"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BackupModule : CareModuleBase, IReversibleModule
{
    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;

    public BackupModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
    }

    public override string Id => "backup";
    public override string Name => L.T("Yedekleme");

    public override string Description => L.T(
        "Dosya Geçmişi, OneDrive klasör yedeklemesi ve sistem korumasını denetler; sistem korumasını sorarak açabilir.");

    public override ModuleCategory Category => ModuleCategory.Protection;

    public override string FixVerb => L.C("sistem koruması", "Aç");

    /// <summary>
    /// All trailing backslashes are removed, so "C:\" becomes "C:". The command and the finding
    /// texts add their own backslash or parentheses.
    /// </summary>
    private string SystemDrive => _folders.SystemDrive.TrimEnd('\\');

    /// <summary>
    /// Runs synchronously and returns a completed task. Neither ct nor warnings is consulted, and
    /// progress jumps from 0.3 to 1.0 around the three reads.
    /// </summary>
    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Yedekleme ayarları"), 0.3));
        var probe = new WindowsBackupProbe(ReadFileHistory(), ReadOneDriveFolders(), ReadSystemProtection(), SystemDrive);
        progress?.Report(new ScanProgress(L.T("Bitti"), 1.0));
        return Task.FromResult(WindowsBackupRules.Evaluate(probe, Id));
    }

    /// <summary>
    /// Returns true as soon as either Config1.xml or Config2.xml has a non-empty TargetUrl. A
    /// locked or unreadable file is skipped so the other can still be checked.
    /// </summary>
    private bool ReadFileHistory()
    {
        string root = Path.Combine(_folders.LocalAppData, "Microsoft", "Windows", "FileHistory", "Configuration");
        foreach (string name in new[] { "Config1.xml", "Config2.xml" })
        {
            try
            {
                string path = Path.Combine(root, name);
                if (File.Exists(path) && WindowsBackupRules.FileHistoryConfigured(File.ReadAllText(path)))
                    return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Collects OneDrive roots from three HKCU\Environment values and from each account's
    /// UserFolder, then reads the Desktop, Personal and My Pictures entries under User Shell
    /// Folders.
    /// </summary>
    private IReadOnlyList<string> ReadOneDriveFolders()
    {
        var oneDriveRoots = new List<string>();
        foreach (string value in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string? path = _registry.GetString(RegistryRoot.CurrentUser, "Environment", value);
            if (path is { Length: > 0 })
                oneDriveRoots.Add(path);
        }
        foreach (string account in _registry.GetSubKeyNames(RegistryRoot.CurrentUser,
                     "Software\\Microsoft\\OneDrive\\Accounts"))
        {
            string? path = _registry.GetString(RegistryRoot.CurrentUser,
                "Software\\Microsoft\\OneDrive\\Accounts\\" + account, "UserFolder");
            if (path is { Length: > 0 })
                oneDriveRoots.Add(path);
        }

        var shellFolders = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (string value in new[] { "Desktop", "Personal", "My Pictures" })
            shellFolders[value] = _registry.GetString(RegistryRoot.CurrentUser,
                "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders", value);

        // Roots are de-duplicated case-insensitively, so a folder listed in both places counts
        // once. The first remaining root is the one the rules substitute for %OneDrive%.
        return WindowsBackupRules.OneDriveFolders(shellFolders, oneDriveRoots.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            _folders.UserProfile);
    }

    /// <summary>
    /// Passes the raw multi-string value, whether the SPP Clients key exists, the DisableSR policy
    /// value and the drive. The result is nullable, and null means Evaluate adds no System
    /// Protection finding at all.
    /// </summary>
    private bool? ReadSystemProtection() => UndoRules.SystemProtectionOn(
        _registry.GetValue(RegistryRoot.LocalMachine,
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients",
            "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}") as string[],
        _registry.KeyExists(RegistryRoot.LocalMachine,
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients"),
        _registry.GetInt32(RegistryRoot.LocalMachine,
            "SOFTWARE\\Policies\\Microsoft\\Windows NT\\SystemRestore", "DisableSR"),
        SystemDrive);

    /// <summary>
    /// Any other finding returns a failed outcome with a message instead of throwing.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        if (finding.Id != WindowsBackupRules.ProtectionFindingId)
            return new FixOutcome(finding, false, 0, L.T("Bu bulgunun otomatik onarımı yok."));

        // Sabit argümanlar; hedef yalnızca sistem sürücüsü.
        string command = "Enable-ComputerRestore -Drive '" + SystemDrive + "\\' -ErrorAction Stop";
        // Runs elevated with a two-minute limit. -ErrorAction Stop turns a cmdlet error into a
        // terminating one, so the run reports failure.
        var result = await _services.Privileged.RunAsync("powershell.exe",
                ["-NoProfile", "-NonInteractive", "-Command", command],
                ct, TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
        // A cancelled elevation prompt is recognised by its exit code, so the user sees a
        // cancellation instead of an error summary.
        return result.Success
            ? new FixOutcome(finding, true)
            : new FixOutcome(finding, false, 0,
                result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                    ? L.T("Yetki yükseltme iptal edildi.")
                    : L.T($"Sistem koruması açılamadı: {result.ErrorSummary}"));
    }

    /// <summary>
    /// Only a successful System Protection fix gets undo info, with manual directions. Every other
    /// change yields null.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change) => change.Success
        && change.Finding.Id == WindowsBackupRules.ProtectionFindingId
        ? UndoInfo.NotReversible(
            L.T("Kapatmak mevcut geri yükleme noktalarını siler; gerekirse "
                + "Sistem Özellikleri › Sistem Koruması'ndan kapatın."),
            L.T($"Sistem koruması açıldı ({SystemDrive})"))
        : null;

    /// <summary>
    /// Always fails without touching the system.
    /// </summary>
    public Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct) => Task.FromResult(
        UndoResult.Fail(L.T("Sistem korumasını kapatmak geri yükleme noktalarını siler; Vallevan bunu kendisi yapmaz.")));
}
