/*
 * Finds shortcuts in the Start menu, desktop and taskbar folders whose target is gone, shows them
 * as findings, and moves the ones the user picks to the Recycle Bin. A scan passes the Roots list
 * to BrokenShortcutScanner together with ListLinks, ReadFile, a new RealProbe and a
 * ShellLinkTargetReader. Each candidate it returns becomes a Finding that carries the candidate as
 * its Payload. FixOneAsync reads and judges the link again from disk before moving it, so a target
 * that came back or a drive that changed state since the scan stops the move. Drive answers are
 * cached per probe, so each scan and each move sees fresh drive states.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Finds shortcuts in the Start menu, on the desktop and on the taskbar whose target is gone.
/// Only shortcuts whose target is proven missing are ours to act on; a missing drive or
/// network share is never taken as proof of anything.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BrokenShortcutsModule : CareModuleBase
{
    public const string ModuleId = "shortcuts";
    private const string ActionReveal = "reveal";

    // A cloud-only placeholder reads as a file that does exist; opening it fetches it.
    private const FileAttributes CloudPlaceholder = (FileAttributes)0x440000;

    private readonly PlatformServices _services;
    private readonly KnownFolders _folders;

    /// <summary>
    /// Every finding that is not Broken goes into this group instead of its root's label, so
    /// drive-not-mounted and skipped links sit apart from the broken ones.
    /// </summary>
    public static string GroupNotBroken => L.T("Bozuk sayılmayanlar (sürücü takılı değil)");

    public BrokenShortcutsModule(PlatformServices services, KnownFolders folders)
    {
        _services = services;
        _folders = folders;
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Bozuk Kısayollar");
    public override string Description =>
        L.T("Başlat menüsü, masaüstü ve görev çubuğunda hedefi artık olmayan kısayolları bulur. Seçtikleriniz Geri " +
            "Dönüşüm Kutusu'na taşınır; takılı olmayan sürücüdeki ve ağdaki hedeflere dokunulmaz.");

    public override ModuleCategory Category => ModuleCategory.Cleanup;
    public override string FixVerb => L.T("Geri Dönüşüm Kutusu'na taşı");

    /// <summary>
    /// Current user before all users, start menu before desktop, and the desktop and its
    /// common twin before the taskbar. A directory that appears twice is listed once.
    /// </summary>
    public IReadOnlyList<ShortcutRoot> Roots()
    {
        // Order matters because the duplicate filter below keeps the first entry. If
        // DesktopDirectory and CommonDesktopDirectory resolve to the same folder, the "Masaüstü"
        // entry wins and RequiresElevation stays false.
        var roots = new List<ShortcutRoot>
        {
            new(
                L.T("Başlat menüsü (bu kullanıcı)"),
                Path.Combine(_folders.RoamingAppData, "Microsoft", "Windows", "Start Menu"),
                Recursive: true, RequiresElevation: false),
            new(
                L.T("Başlat menüsü (tüm kullanıcılar)"),
                Path.Combine(_folders.ProgramData, "Microsoft", "Windows", "Start Menu"),
                Recursive: true, RequiresElevation: true),
            new(
                L.T("Masaüstü"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Recursive: false, RequiresElevation: false),
            new(
                L.T("Ortak masaüstü"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Recursive: false, RequiresElevation: true),
            new(
                L.T("Görev çubuğu ve Hızlı Başlat"),
                Path.Combine(_folders.RoamingAppData, "Microsoft", "Internet Explorer", "Quick Launch"),
                Recursive: true, RequiresElevation: false),
        };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths are compared case-insensitively after trimming trailing backslashes, so "C:\X\"
        // and "c:\x" count as one root. Empty paths from GetFolderPath are dropped before
        // seen.Add, so they never take a slot. ToList runs the filter exactly once, which matters
        // because seen.Add has a side effect.
        return roots.Where(r => !string.IsNullOrEmpty(r.Directory) && seen.Add(r.Directory.TrimEnd('\\'))).ToList();
    }

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // The blocking file system and COM work runs on the thread pool. Passing ct to Task.Run
        // only stops the work from starting; the scanner checks ct itself while running.
        return Task.Run<IReadOnlyList<Finding>>(() =>
        {
            // The reader lives until the lambda returns, and ToList runs inside that scope, so the
            // reader is still alive while the candidates are built.
            using var shell = new ShellLinkTargetReader();
            // One probe serves the whole scan, so each drive letter is queried at most once per
            // scan.
            var scanner = new BrokenShortcutScanner(ListLinks, ReadFile, RealProbe(), shell.Read);
            var candidates = scanner.Scan(
                Roots(),
                ct,
                progress: label => progress?.Report(new ScanProgress(label)));

            return candidates.Select(ToFinding).ToList();
        }, ct);
    }

    private Finding ToFinding(ShortcutCandidate c)
    {
        // Only a Broken verdict is selected by default, can be acted on, and gets Medium severity.
        // Every other verdict is shown as Info and left alone.
        var broken = c.Judgement.Verdict == ShortcutVerdict.Broken;
        // The tip is added only for links under the pinned-taskbar folder. For all other links it
        // stays empty, so the Detail text is unchanged.
        var tip = c.LinkPath.Contains("\\User Pinned\\TaskBar\\", StringComparison.OrdinalIgnoreCase)
            ? " " + L.T("Görev çubuğu sabitlemesiyse boş simge Gezgin yeniden başlayınca kaybolur; kaybolmazsa sağ tık › Görev çubuğundan kaldır.")
            : "";

        return new Finding
        {
            Id = "lnk:" + c.LinkPath,
            ModuleId = this.Id,
            Group = broken ? c.Root.Label : GroupNotBroken,
            Title = c.Name,
            Detail = broken
                ? L.T($"Hedef bulunamıyor: {c.Judgement.Target}. Kısayol Geri Dönüşüm Kutusu'na taşınır, geri alınabilir.{tip}")
                : L.T($"{Capitalize(c.Judgement.Reason)} (hedef: {c.Judgement.Target}). Disk takılınca kısayol yine çalışır; bozuk sayılmaz, dokunulmaz."),
            Path = c.LinkPath,
            Severity = broken ? Severity.Medium : Severity.Info,

            SelectedByDefault = broken,

            SafeToAutoApply = false,
            RequiresElevation = broken && c.Root.RequiresElevation,

            CanFix = broken,
            Payload = c,
        };
    }

    /// <summary>
    /// Upper-cases only the first character, using L.Culture. For example, "abc" becomes "Abc", and
    /// an empty string comes back unchanged.
    /// </summary>
    private static string Capitalize(string s)
    {
        if (s.Length == 0)
            return s;
        var c = char.ToUpper(s[0], L.Culture);
        return c + s[1..];
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // A payload that is not a ShortcutCandidate fails without touching the disk.
        if (finding.Payload is not ShortcutCandidate c)
            return new FixOutcome(finding, false, 0, L.T("Bu bulgunun verisi tanınmadı."));

        ShortcutJudgement judgement;
        using (var shell = new ShellLinkTargetReader())
        {
            // ReadFile returns null for a missing, empty, oversized or unreadable file, and that
            // null reaches Judge in place of a parsed link.
            var bytes = ReadFile(c.LinkPath);
            // The link is judged with a fresh probe, so a drive mounted or removed since the scan
            // gives a different verdict here.
            judgement = BrokenShortcutRules.Judge(
                bytes is null ? null : ShellLinkParser.Parse(bytes),
                RealProbe(),
                shellTarget: () => shell.Read(c.LinkPath));
        }

        // Only the kind of shortcut we would fix is ever moved, and always through the Recycle Bin.
        if (judgement.Verdict != ShortcutVerdict.Broken)
            return new FixOutcome(finding, false, 0, judgement.Verdict switch
            {
                ShortcutVerdict.Ok => L.T("Hedef artık var; kısayol taşınmadı."),
                ShortcutVerdict.DriveNotMounted or ShortcutVerdict.Skipped
                    => L.T($"{Capitalize(judgement.Reason)}; kısayol taşınmadı."),
                _ => L.T("Kısayol yeniden okunamadı; taşınmadı."),
            });

        try
        {
            // A false result from TryMoveToTrashAsync falls through to the failure message below.
            if (await _services.Trash.TryMoveToTrashAsync(c.LinkPath, ct).ConfigureAwait(false))
                return new FixOutcome(finding, true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees a cancel instead of a failed outcome.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failed outcome carrying the exception's message.
            return new FixOutcome(finding, false, 0, ex.Message);
        }

        // For roots shared by all users, the message points to running as administrator, since
        // that is the case the root marks as needing elevation.
        return new FixOutcome(finding, false, 0,
            c.Root.RequiresElevation
                ? L.T("Geri Dönüşüm Kutusu'na taşınamadı; tüm kullanıcıların kısayolları yönetici yetkisi ister. " +
                    "Vallevan'ı yönetici olarak çalıştırıp yineleyin.")
                : L.T("Geri Dönüşüm Kutusu'na taşınamadı."));
    }

    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        // Only shortcut findings get the single "reveal" action.
        if (finding.Payload is not ShortcutCandidate)
            return [];

        return [new FindingAction(ActionReveal, L.T("Konumu aç"))];
    }

    public override Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Both the action id and the payload type must match before anything is opened.
        if (action.Id != ActionReveal || finding.Payload is not ShortcutCandidate c)
            return Task.FromResult(ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")));

        return Task.FromResult(ShellLauncher.RevealInExplorer(c.LinkPath));
    }

    // ————————————————— real machine —————————————————

    private ShortcutProbe RealProbe()
    {
        // One answer per drive per probe. Asking a drive that is spinning up can block the
        // calling thread, so each drive letter is looked at only once.
        var drives = new Dictionary<char, DriveState>();
        // Folds the Program Files folder and its x86 twin into one equivalent pair for the rules.
        // It also wires in the real presence check, the cached drive lookup and environment
        // expansion.
        return new ShortcutProbe(
            Presence: Presence,
            Drive: letter =>
            {
                // The lock guards the cache in case Drive is called from more than one thread.
                // Because DriveOf runs inside the lock, a second caller for the same letter waits
                // instead of querying the drive again.
                lock (drives)
                {
                    if (!drives.TryGetValue(letter, out var state))
                        drives[letter] = state = DriveOf(letter);

                    return state;
                }
            },
            ExpandEnvironment: Environment.ExpandEnvironmentVariables,
            EquivalentFolders: [
                (_folders.ProgramFiles, _folders.ProgramFilesX86),
            ]);
    }

    /// <summary>
    /// Success means Exists, and not-found means Missing. The listed errors give Unknown, and any
    /// other exception is not caught here.
    /// </summary>
    private static PathPresence Presence(string path)
    {
        try
        {
            File.GetAttributes(path);
            return PathPresence.Exists;
        }
        catch (FileNotFoundException)
        {
            return PathPresence.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return PathPresence.Missing;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                   or ArgumentException or NotSupportedException)
        {
            // Access denied or an unusable path never proves the target is gone.
            return PathPresence.Unknown;
        }
    }

    /// <summary>
    /// Order matters. Missing and Network are decided before IsReady is read, so a network drive
    /// reports Network even when it is unreachable. IsReady is only queried for the other drive
    /// types.
    /// </summary>
    private static DriveState DriveOf(char letter)
    {
        try
        {
            var drive = new DriveInfo(letter + ":\\");
            return drive.DriveType switch
            {
                // Not here at all.
                DriveType.Unknown or DriveType.NoRootDirectory => DriveState.Missing,
                DriveType.Network => DriveState.Network,
                _ when !drive.IsReady => DriveState.NotReady,
                DriveType.Fixed => DriveState.Fixed,
                DriveType.Removable => DriveState.Removable,
                DriveType.CDRom => DriveState.CdRom,
                _ => DriveState.Other,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A drive that cannot be queried is treated as absent.
            return DriveState.Missing;
        }
    }

    /// <summary>
    /// Lists the .lnk files under a root, skipping cloud-only and offline files so that
    /// enumeration never triggers a download.
    /// </summary>
    private static IEnumerable<string> ListLinks(ShortcutRoot root)
    {
        // A root folder that does not exist yields no links instead of an error.
        if (!Directory.Exists(root.Directory))
            return [];

        try
        {
            // ToList forces the enumeration inside the try, so IO errors during the walk are
            // caught here and not later in the scanner. Recursion stops at depth 8.
            return Directory.EnumerateFiles(root.Directory, "*.lnk", new EnumerationOptions
            {
                RecurseSubdirectories = root.Recursive,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 8,
                AttributesToSkip = CloudPlaceholder | FileAttributes.Offline,
            }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns null for a zero-length file, for anything of 1 MiB or more, and on IO or access
    /// errors.
    /// </summary>
    private static byte[]? ReadFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Reading Length on a missing file throws FileNotFoundException, an IOException, which
            // the catch below turns into null.
            var length = info.Length;

            // No real shortcut is anywhere near this size. The bound keeps a hostile .lnk
            // from asking us to allocate gigabytes.
            return length is > 0 and < 1024 * 1024 ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a shortcut's target through the late-bound WScript.Shell object. The object is
    /// created once and reused for every link until disposed.
    /// </summary>
    private sealed class ShellLinkTargetReader : IDisposable
    {
        /// <summary>
        /// The COM object is created lazily on the first Read. Once _failed is set because the
        /// ProgID is unknown, every later Read returns null at once.
        /// </summary>
        private dynamic? _shell;
        private bool _failed;

        public string? Read(string lnk)
        {
            if (_failed)
                return null;

            try
            {
                if (_shell is null)
                {
                    var type = Type.GetTypeFromProgID("WScript.Shell");
                    if (type is null)
                    {
                        _failed = true;
                        return null;
                    }

                    // If CreateInstance throws, the catch-all returns null without setting
                    // _failed, so creation is tried again for the next link.
                    _shell = Activator.CreateInstance(type);
                }

                dynamic shortcut = _shell.CreateShortcut(lnk);
                try
                {
                    return (string)shortcut.TargetPath;
                }
                finally
                {
                    // The per-link shortcut object is released even when reading or casting
                    // TargetPath throws.
                    Marshal.FinalReleaseComObject(shortcut);
                }
            }
            catch
            {
                // A shortcut that cannot be read never stops the scan.
                return null;
            }
        }

        /// <summary>
        /// Clearing _shell after release means a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_shell is not null)
                Marshal.FinalReleaseComObject(_shell);

            _shell = null;
        }
    }
}
