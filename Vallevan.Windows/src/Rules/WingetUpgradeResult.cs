/*
 * Turns the result of a finished winget upgrade run into a WingetUpgradeOutcome that holds a
 * status, a localized message and an installer exit code read from the output text. Classify
 * checks the timeout flag first, then a zero exit code. After that it matches the exit code
 * against known HRESULT values, and when none match it falls back to phrases in the output and
 * then to the installer code. Describe turns each status into its message. ShouldRetry and
 * RetryDelay let a caller decide whether to run the upgrade again and how long to wait first.
 */
using System;
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>winget çıkışını (HRESULT + yükleyici kodu) kullanıcı mesajına dönüştürür.</summary>
public static class WingetUpgradeResult
{
    /// <summary>
    /// Each constant is compared with the process exit code after it is reinterpreted as uint, so
    /// these values can be written as unsigned hex.
    /// </summary>
    public const uint DownloadFailed = 0x8A150008;
    public const uint InstallerHashMismatch = 0x8A150011;
    public const uint NoApplicationsFound = 0x8A150014;
    public const uint MsStoreBlockedByPolicy = 0x8A15001B;
    public const uint MsStoreAppBlockedByPolicy = 0x8A15001C;
    public const uint UpdateNotApplicable = 0x8A15002B;
    public const uint BlockedByPolicy = 0x8A15003A;
    public const uint UpgradeVersionNotNewer = 0x8A15004F;
    public const uint InstallerProhibitsElevation = 0x8A150056;
    public const uint InstallPackageInUse = 0x8A150101;
    public const uint InstallInstallInProgress = 0x8A150102;
    public const uint InstallFileInUse = 0x8A150103;
    public const uint InstallDiskFull = 0x8A150105;
    public const uint InstallNoNetwork = 0x8A150107;
    public const uint InstallRebootRequiredToFinish = 0x8A150109;
    public const uint InstallRebootRequiredToInstall = 0x8A15010A;
    public const uint InstallRebootInitiated = 0x8A15010B;
    public const uint InstallCancelledByUser = 0x8A15010C;
    public const uint InstallDowngrade = 0x8A15010E;
    public const uint InstallBlockedByPolicy = 0x8A15010F;
    public const uint InstallPackageInUseByApplication = 0x8A150111;

    /// <summary>
    /// Matches an English or Turkish exit-code phrase, then up to 12 non-digit characters, then a
    /// hex or signed decimal number; "exit code: 0x80070005" captures "0x80070005".
    /// </summary>
    private static readonly Regex InstallerCode = new(
        @"(?:exit code|çıkış kodu)\D{0,12}?(?<c>0x[0-9a-fA-F]+|-?\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns a delay for every status, including ones ShouldRetry rejects; only InstallInProgress
    /// gets the longer 30 seconds.
    /// </summary>
    public static TimeSpan RetryDelay(WingetUpgradeStatus status) =>
        status == WingetUpgradeStatus.InstallInProgress
            ? TimeSpan.FromSeconds(30)
            : TimeSpan.FromSeconds(5);

    /// <summary>
    /// Only these four statuses allow a retry; AppRunning, DiskFull, HashMismatch and every other
    /// status return false.
    /// </summary>
    public static bool ShouldRetry(WingetUpgradeStatus status) =>
        status is WingetUpgradeStatus.InstallInProgress
            or WingetUpgradeStatus.NetworkError
            or WingetUpgradeStatus.InstallerFailed
            or WingetUpgradeStatus.Failed;

    public static WingetUpgradeOutcome Classify(int exitCode, string stdOut, string stdErr, bool timedOut)
    {
        // Both streams are joined so the text checks and the regex see both, and the first regex
        // match in stdout wins over one in stderr.
        var text = stdOut + "\n" + stdErr;

        // The timeout is checked before the exit code, so a stopped run reports TimedOut whatever
        // code it ended with, and it carries no installer code.
        if (timedOut)
            return new(WingetUpgradeStatus.TimedOut, L.T("Güncelleme 15 dakikada bitmedi; yükleyici hâlâ çalışıyor olabilir."));
        // A zero exit code returns Success without reading the output at all.
        if (exitCode == 0)
            return new(WingetUpgradeStatus.Success, null);

        // The installer code is parsed before the switch because the fallback, Describe and the
        // returned outcome all use it, even when the HRESULT decides the status.
        var installer = InstallerExitCode(text);
        // The unchecked cast keeps the bit pattern of a negative int, so -1978335212 becomes
        // 0x8A150014 and maps to NotFound.
        var status = unchecked((uint)exitCode) switch
        {
            UpdateNotApplicable or UpgradeVersionNotNewer => WingetUpgradeStatus.NoApplicableUpdate,
            BlockedByPolicy or MsStoreBlockedByPolicy or MsStoreAppBlockedByPolicy
                => WingetUpgradeStatus.BlockedByPolicy,
            InstallerProhibitsElevation => WingetUpgradeStatus.CannotRunElevated,
            InstallerHashMismatch => WingetUpgradeStatus.HashMismatch,
            DownloadFailed => WingetUpgradeStatus.NetworkError,
            NoApplicationsFound => WingetUpgradeStatus.NotFound,
            InstallPackageInUse or InstallPackageInUseByApplication or InstallFileInUse
                => WingetUpgradeStatus.AppRunning,
            InstallInstallInProgress => WingetUpgradeStatus.InstallInProgress,
            InstallDiskFull => WingetUpgradeStatus.DiskFull,
            InstallNoNetwork => WingetUpgradeStatus.NetworkError,
            InstallDowngrade
                => WingetUpgradeStatus.NoApplicableUpdate,
            InstallRebootRequiredToFinish or InstallRebootInitiated
                => WingetUpgradeStatus.SuccessRebootRequired,
            InstallRebootRequiredToInstall => WingetUpgradeStatus.RebootRequiredFirst,
            InstallCancelledByUser => WingetUpgradeStatus.Cancelled,
            InstallBlockedByPolicy => WingetUpgradeStatus.BlockedByPolicy,
            _ => FromTextAndInstallerCode(text, installer)
        };

        // The installer code stays in the outcome even when the status came from a known HRESULT.
        return new(status, Describe(status, exitCode, installer), installer);
    }

    /// <summary>
    /// Output phrases are checked before the installer code. A "running" or "in use" phrase gives
    /// AppRunning ahead of "pinned", after that a number found in the text gives InstallerFailed
    /// unless it is one of the listed codes, and no number at all gives Failed.
    /// </summary>
    private static WingetUpgradeStatus FromTextAndInstallerCode(string text, long? installer)
    {
        if (ContainsAny(text, "currently running", "is in use", "being used",
                             "şu anda çalışıyor", "kullanımda"))
            return WingetUpgradeStatus.AppRunning;
        if (ContainsAny(text, "pinned", "sabitlen"))
            return WingetUpgradeStatus.Pinned;

        return installer switch
        {
            1602 or 1223 => WingetUpgradeStatus.Cancelled,
            3010 or 1641 => WingetUpgradeStatus.SuccessRebootRequired,
            1618 => WingetUpgradeStatus.InstallInProgress,
            112 => WingetUpgradeStatus.DiskFull,
            null => WingetUpgradeStatus.Failed,
            _ => WingetUpgradeStatus.InstallerFailed
        };
    }

    /// <summary>
    /// Uses an ordinal, case-insensitive substring search, so "sabitlen" matches any word that
    /// contains it.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles) =>
        Array.Exists(needles, n => text.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>Yükleyicinin çıkış kodu; bulunamazsa null. Hem onaltılık hem ondalık
    /// yazımı okur.</summary>
    public static long? InstallerExitCode(string text)
    {
        // Classify always passes at least "\n", so this null only comes from direct callers.
        if (string.IsNullOrEmpty(text))
            return null;
        var m = InstallerCode.Match(text);
        if (!m.Success)
            return null;

        var raw = m.Groups["c"].Value;
        // The hex text is parsed into a long without the "0x", so "0x80070005" becomes 2147942405
        // and stays positive. Text too long for a long fails TryParse and gives null.
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(raw[2..], System.Globalization.NumberStyles.HexNumber,
                                 System.Globalization.CultureInfo.InvariantCulture, out var hex)
                ? hex : null;
        }
        // A decimal code may carry a leading minus, so "-1" is returned as -1.
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n : null;
    }

    /// <summary>
    /// Success has no message. InstallerFailed shows the installer code in decimal. Statuses
    /// without their own case, such as Failed, show the exit code as eight uppercase hex digits, so
    /// -1978335212 appears as 0x8A150014.
    /// </summary>
    public static string? Describe(WingetUpgradeStatus status, int exitCode,
        long? installer) => status switch
    {
        WingetUpgradeStatus.Success => null,
        WingetUpgradeStatus.SuccessRebootRequired =>
            L.T("Güncellendi; etkin olması için bilgisayarı yeniden başlatın."),
        WingetUpgradeStatus.AppRunning =>
            L.T("Program şu an açık olduğu için yükleyici güncellemeyi bitiremedi. Programı kapatıp yeniden deneyin."),
        WingetUpgradeStatus.InstallInProgress =>
            L.T("Başka bir kurulum sürüyor (Windows Installer meşgul). Biraz sonra yeniden deneyin."),
        WingetUpgradeStatus.NetworkError =>
            L.T("Yükleyici indirilemedi; internet bağlantısını denetleyip yeniden deneyin."),
        WingetUpgradeStatus.NoApplicableUpdate =>
            L.T("winget bu program için uygulanabilir bir güncelleme bulamadı (kurulu sürüm başka bir yükleyiciden gelmiş ya da daha yeni olabilir). Programı kendi güncelleme menüsünden güncelleyin."),
        WingetUpgradeStatus.Pinned => L.T("Paket winget'te sabitlenmiş; önce sabitlemeyi kaldırın."),
        WingetUpgradeStatus.Cancelled => L.T("Kurulum iptal edildi."),
        WingetUpgradeStatus.BlockedByPolicy =>
            L.T("Kurum ilkesi (grup ilkesi) bu kurulumu engelliyor."),
        WingetUpgradeStatus.DiskFull => L.T("Diskte yer kalmadı; yer açıp yeniden deneyin."),
        WingetUpgradeStatus.CannotRunElevated =>
            L.T("Bu programın yükleyicisi yönetici olarak çalıştırılamıyor ve Vallevan her zaman yönetici olarak çalışır. Programı kendi güncelleme menüsünden güncelleyin."),
        WingetUpgradeStatus.HashMismatch =>
            L.T("İndirilen yükleyicinin özeti winget'in bildirdiğiyle uyuşmadı; güvenlik için kurulmadı. Daha sonra yeniden deneyin."),
        WingetUpgradeStatus.RebootRequiredFirst =>
            L.T("Önce bilgisayarı yeniden başlatın, sonra yeniden deneyin."),
        WingetUpgradeStatus.NotFound =>
            L.T("winget bu kimlikle paket bulamadı; kaynak değişmiş olabilir. Listeyi yeniden tarayın."),
        WingetUpgradeStatus.InstallerFailed =>
            L.T($"Yükleyici {installer} koduyla başarısız oldu."),
        WingetUpgradeStatus.TimedOut =>
            L.T("Güncelleme 15 dakikada bitmedi; yükleyici hâlâ çalışıyor olabilir."),
        _ => L.T($"winget başarısız oldu (0x{(uint)exitCode:X8}).")
    };
}
