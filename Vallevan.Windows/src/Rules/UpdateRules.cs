/*
 * Turns update-related observations into user-facing findings: each outdated winget package gets a
 * display group, severity and fix flags; the text printed by `winget --version` is parsed and
 * compared with a minimum; and the time of the last successful Windows Update install is judged
 * stale or recent. Every method here is a pure function of its arguments and runs no tool itself,
 * so callers gather the listing, package context, command output and timestamps first and pass
 * them in. Shown text goes through L.T.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Result of ForPackage, where the three flags narrow step by step: SafeToAutoApply implies
/// SelectedByDefault, which implies CanFix.
/// </summary>
public sealed record PackageUpdateCheck(
    string Group,
    string Detail,
    Severity Severity,
    bool CanFix,
    bool SelectedByDefault,
    bool SafeToAutoApply,
    string? ManualSteps,
    int? AcknowledgeForDays = null,
    bool DeferInAutoCare = false);

/// <summary>Enrichment of one outdated package beyond its id and versions: publisher, whether it's
/// running, pinned, or an ignored-update version. Lives here, separate from <see cref="WingetPackage"/>,
/// which stays pure output of the winget listing itself.</summary>
public sealed record PackageContext(
    string? Publisher = null,
    PackageProcess? RunningAs = null,
    bool Pinned = false,
    bool VersionSkipped = false)
{
    /// <summary>
    /// Used by ForPackage when no context is passed, so every enrichment test reads as absent.
    /// </summary>
    public static readonly PackageContext Empty = new(null, null, false, false);
}

/// <summary>
/// Version is null when the output could not be parsed, and Outdated is then always false.
/// </summary>
public sealed record WingetVersionCheck(Version? Version, bool Outdated);

public sealed record WindowsUpdateCheck(
    Severity Severity,
    string Detail,
    string? ManualSteps,
    int? AcknowledgeForDays = null);

public static class UpdateRules
{
    /// <summary>The lowest winget version that is not reported as outdated.</summary>
    public static readonly Version MinimumWinget = new Version(1, 6);

    /// <summary>
    /// Compared with a strict greater-than, so exactly 30 days since the last install still counts
    /// as recent.
    /// </summary>
    public const int WindowsUpdateStaleDays = 30;

    public const int WindowsUpdateAcknowledgeDays = 7;

    /// <summary>
    /// ForPackage uses this only for a truncated id on a package that has no not-auto-applied flag.
    /// </summary>
    public const int TruncatedIdAcknowledgeDays = 30;

    public const string AppInstallerStoreUri = "ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1";

    /// <summary>
    /// Group titles are properties, not fields, so L.T runs on every read rather than once at
    /// startup.
    /// </summary>
    public static string GroupWinget => L.T("Winget güncellemeleri");

    public static string GroupExplicit => L.T("Açıkça hedeflenmesi gerekenler");

    public static string TruncatedIdSteps => L.T("Programı kendi 'Güncellemeleri denetle' menüsünden ya da üreticinin sitesinden güncelleyin.");

    public static string WindowsUpdateSteps => L.T("Ayarlar › Windows Update › Güncellemeleri denetle'ye basın ve bekleyen güncellemeleri yükleyin.");


    public static string GroupStore => L.T("Microsoft Store güncellemeleri");

    public static string GroupRunning => L.T("Şu an açık programlar (kapatınca güncellenir)");

    public static string GroupSkipped => L.T("Atlanan sürümler");

    /// <summary>Classifies one outdated winget package without running winget. Packages that are
    /// not auto-applied get <see cref="Severity.Info"/>, the rest <see cref="Severity.Low"/>.
    /// Anything that needs the user to act themselves (running program, truncated id,
    /// pinned/skipped/version-less packages) is deliberately NOT auto-applied and not pre-selected
    /// — winget's own pin/hold and ignored-version decisions are respected.
    /// <paramref name="context"/> carries enrichment fetched on demand,
    /// not from the id-only listing parse.</summary>
    public static PackageUpdateCheck ForPackage(WingetPackage pkg, PackageContext? context = null)
    {
        var ctx = context ?? PackageContext.Empty;
        var storeSource = IsStoreSource(pkg.Source);
        // Empty or null source shows a localized "unknown source", msstore shows "Microsoft
        // Store", and any other source shows as written.
        var sourceName = string.IsNullOrEmpty(pkg.Source) ? L.T("kaynak bilinmiyor") : (storeSource ? "Microsoft Store" : pkg.Source);
        var detail = L.T($"sürüm {pkg.Version} → {pkg.Available} ({sourceName})");
        if (!string.IsNullOrEmpty(ctx.Publisher))
        {
            detail += " · " + ctx.Publisher;
        }

        bool unknownVersion = IsUnknownVersion(pkg.Version);
        // The three notes in this chain are exclusive: explicit targeting hides the pinned and
        // unknown-version notes. The skipped and truncated notes below are appended on their own.
        if (pkg.RequiresExplicitTargeting)
        {
            detail += " · " + L.T("winget bu paketi yalnızca açıkça hedeflenirse günceller (sabitlenmiş ya da sürümü bilinmeyen paket); sağlık puanını etkilemez.");
        }
        else if (ctx.Pinned)
        {
            detail += " · " + L.T("winget'te sabitlenmiş; otomatik güncellenmez.");
        }
        else if (unknownVersion)
        {
            detail += " · " + L.T("Kurulu sürüm bilinmiyor; winget her seferinde güncelleme var sanabilir. Otomatik güncellenmez, isterseniz elle güncelleyin.");
        }

        if (ctx.VersionSkipped)
        {
            detail += " · " + L.T("Bu sürümü atlamayı seçtiniz; daha yeni bir sürüm çıkınca yeniden önerilir.");
        }
        if (pkg.IdLooksTruncated)
        {
            detail += " · " + L.T("Kimlik çıktıda kırpılmış; güncelleme için winget'i doğrudan kullanın.");
        }

        var actionable = !pkg.IdLooksTruncated;
        // This flag alone decides severity and blocks default selection and auto-apply, even when
        // the id is intact.
        var notAutoApplied = pkg.RequiresExplicitTargeting || ctx.Pinned || ctx.VersionSkipped || unknownVersion;
        // The running note and the running group apply only to packages that would otherwise be
        // auto-applied, so an open but pinned program gets no running note.
        var runningInUse = actionable && !notAutoApplied && ctx.RunningAs is not null;
        if (runningInUse)
        {
            detail += " · " + L.T($"Şu an açık ({ctx.RunningAs!.Name}): yükleyici programı kapatabilir. Otonom bakım bunu program kapalıyken yapar.");
        }

        // Precedence is explicit, then skipped, then running, then store, then winget; a pinned
        // msstore package that is not skipped lands in the Store group.
        var group = pkg.RequiresExplicitTargeting
            ? GroupExplicit
            : ctx.VersionSkipped
                ? GroupSkipped
                : runningInUse
                    ? GroupRunning
                    : storeSource ? GroupStore : GroupWinget;
        var severity = notAutoApplied ? Severity.Info : Severity.Low;
        // A truncated id with no other flag gets Low, TruncatedIdSteps and a 30-day
        // acknowledgement; a truncated id that is also pinned gets Info with neither.
        return new PackageUpdateCheck(
            group,
            detail,
            Severity: severity,
            CanFix: actionable,
            SelectedByDefault: actionable && !notAutoApplied,
            SafeToAutoApply: actionable && !notAutoApplied && !runningInUse,
            ManualSteps: actionable ? null : (severity == Severity.Low ? TruncatedIdSteps : null),
            AcknowledgeForDays: actionable || severity == Severity.Info ? null : TruncatedIdAcknowledgeDays,
            DeferInAutoCare: runningInUse);
    }

    /// <summary>
    /// Case-insensitive, and a null source returns false.
    /// </summary>
    public static bool IsStoreSource(string? source) =>
        string.Equals(source, "msstore", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank, the literal "Unknown" or "Bilinmiyor", or a value starting with '&lt;' or '&gt;'
    /// after leading spaces all count as unknown.
    /// </summary>
    public static bool IsUnknownVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return true;
        return version.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
               version.Equals("Bilinmiyor", StringComparison.OrdinalIgnoreCase) ||
               version.TrimStart().StartsWith('<') || version.TrimStart().StartsWith('>');
    }

    /// <summary>Parses the first non-empty line of <c>winget --version</c>
    /// output (e.g. "v1.12.470", "1.28.240-preview") and reports whether it falls below
    /// <see cref="MinimumWinget"/>. An unparseable or empty line is treated as "unknown" rather than
    /// outdated, so an odd (e.g. localized or preview) build string never triggers a spurious warning.</summary>
    public static WingetVersionCheck CheckWingetVersion(string? output)
    {
        // Trimming each line also drops the '\r' left by CRLF output after splitting on '\n'.
        var firstLine = output?.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);
        if (firstLine is null)
        {
            return new WingetVersionCheck(null, Outdated: false);
        }

        var stripped = firstLine.TrimStart('v', 'V');
        // "1.28.240-preview" splits to 1, 28, 240, preview, giving 1.28.240, which is not
        // outdated; "v1.5" gives 1.5.0, which is.
        var parts = stripped.Split('.', '-', '+', ' ');
        if (parts.Length < 2 ||
            !int.TryParse(parts[0], out var major) ||
            !int.TryParse(parts[1], out var minor))
        {
            return new WingetVersionCheck(null, Outdated: false);
        }

        // A missing or non-numeric third part becomes 0; since Version(1, 6) has no build
        // component, 1.6.0 compares above it and is not outdated.
        var patch = parts.Length > 2 && int.TryParse(parts[2], out var p)
            ? p
            : 0;
        var version = new Version(major, minor, patch);
        return new WingetVersionCheck(version, Outdated: version < MinimumWinget);
    }

    public static WindowsUpdateCheck WindowsUpdate(DateTimeOffset? lastSuccess, DateTimeOffset now)
    {
        // With no timestamp the result is Info with no steps, so an unreadable history never
        // raises a warning.
        if (lastSuccess is null)
        {
            return new WindowsUpdateCheck(
                Severity: Severity.Info,
                Detail: L.T("Son başarılı yükleme zamanı okunamadı. Windows Update'i açıp durumu denetleyin."),
                ManualSteps: null);
        }

        var timestamp = lastSuccess.Value;
        // DateTimeOffset subtraction accounts for offsets, so the age is correct whatever zone
        // each value carries; the local time is used only for display.
        var elapsed = now - timestamp;
        var local = timestamp.ToLocalTime();
        var detail = L.T($"Son başarılı güncelleme yüklemesi: {TimeFormatter.Relative(timestamp, now)} ({local:dd.MM.yyyy HH:mm}).");
        // Example: a last install 31 days before now gives Medium with manual steps and a 7-day
        // acknowledgement.
        if (elapsed > TimeSpan.FromDays(WindowsUpdateStaleDays))
        {
            return new WindowsUpdateCheck(
                Severity: Severity.Medium,
                Detail: detail + " " + L.T("Bir aydan uzun süredir güncelleme yüklenmemiş; güvenlik düzeltmeleri eksik olabilir."),
                ManualSteps: WindowsUpdateSteps,
                AcknowledgeForDays: WindowsUpdateAcknowledgeDays);
        }

        return new WindowsUpdateCheck(Severity: Severity.Info, Detail: detail, ManualSteps: null);
    }

}
