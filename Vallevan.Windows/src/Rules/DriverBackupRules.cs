/*
 * Pure helpers for pnputil-based driver backup and update. They build timestamped backup folder
 * names, parse them back to find folders older than KeepDays, and check that a path is a single
 * backup folder directly under a root. They also build pnputil argument arrays and turn exit codes
 * into outcomes and localized messages; export and delete arguments accept only oemNN.inf names
 * and otherwise throw ArgumentException.
 */
namespace Vallevan.Windows.Rules;

using System.Globalization;
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;

/// <summary>Sürücü yedekleme/güncelleme kuralları — saf, donanımsız.</summary>
public static partial class DriverBackupRules
{
    public const string RootFolderName = "surucu-yedek-guncelleme";
    public const string ManifestFileName = "vallevan-yedek.json";
    public const int KeepDays = 90;
    public static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan AddTimeout = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan DeleteTimeout = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// This stamp is 15 characters long, and ParseFolderTime reads exactly the first 15 characters
    /// of a name, so this format and that slice must change together.
    /// </summary>
    const string FolderTimeFormat = "yyyyMMdd-HHmmss";

    // pnputil çıkış kodları.
    public const int ErrorSuccessRebootRequired = 3010;   // ERROR_SUCCESS_REBOOT_REQUIRED
    public const int ErrorSuccessRebootInitiated = 1641;  // ERROR_SUCCESS_REBOOT_INITIATED
    public const int ErrorNoMoreItems = 259;              // ERROR_NO_MORE_ITEMS

    [GeneratedRegex(@"^oem\d{1,6}\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OemInfRegex();

    [GeneratedRegex(@"^\d{8}-\d{6}-[a-z0-9.\-]{1,40}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FolderNameRegex();

    public static bool IsOemInf(string name) => name is not null && OemInfRegex().IsMatch(name.Trim());

    public static string FolderName(DateTimeOffset now, string label)
    {
        var slug = new string([.. label.ToLowerInvariant().Where(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.').Take(40)]);
        // The slug is cut to 40 characters before the suffix is stripped. For example, "Intel
        // Net.INF" becomes "intelnet.inf" and then "intelnet".
        if (slug.EndsWith(".inf", StringComparison.Ordinal)) slug = slug[..^4];
        // A label with no usable characters, such as only spaces or ".inf", falls back to a fixed
        // slug so the result still matches FolderNameRegex.
        if (slug.Length == 0) slug = "surucu";
        return now.ToString(FolderTimeFormat, CultureInfo.InvariantCulture) + "-" + slug;
    }

    public static DateTimeOffset? ParseFolderTime(string name)
    {
        if (!FolderNameRegex().IsMatch(name)) return null;
        // A name can pass the regex yet hold an impossible time such as month 13; TryParseExact
        // then fails and null is returned. The stamp is read as local time.
        return DateTime.TryParseExact(name[..15], FolderTimeFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var dt) ? new DateTimeOffset(dt) : null;
    }

    /// <summary>
    /// Names that don't parse are never reported, and a folder expires only when strictly more than
    /// KeepDays have passed since its stamp.
    /// </summary>
    public static IReadOnlyList<string> Expired(IEnumerable<string> folderNames, DateTimeOffset now) =>
        [.. folderNames.Where(n => ParseFolderTime(n) is { } t && now - t > TimeSpan.FromDays(KeepDays))];

    public static bool IsBackupFolderUnder(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        if (path.Contains("..", StringComparison.Ordinal)) return false;
        var r = Normalize(root);
        var p = Normalize(path);
        // Any ".." is rejected first. Both sides then use forward slashes with no trailing one,
        // and the prefix test ignores case, so "C:\Yedek\" and "c:/yedek" are the same root.
        if (!p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase)) return false;
        var rel = p[(r.Length + 1)..];
        // Only one level below root is accepted: for "root/sub/x" the remainder "sub/x" contains a
        // slash and fails, and the name must also match FolderNameRegex.
        return rel.Length > 0 && !rel.Contains('/') && FolderNameRegex().IsMatch(rel);
    }

    static string Normalize(string p) => p.Replace('\\', '/').TrimEnd('/');

    public static string[] ExportArgs(string oemInf, string folder)
    {
        RequireOem(oemInf);
        return ["/export-driver", oemInf.Trim(), folder];
    }

    /// <summary>
    /// Trailing separators are trimmed before "\*.inf" is appended, so exactly one backslash joins
    /// them; /install is added only when install is true.
    /// </summary>
    public static string[] AddArgs(string folder, bool install) =>
        install ? ["/add-driver", folder.TrimEnd('\\', '/') + "\\*.inf", "/subdirs", "/install"]
                : ["/add-driver", folder.TrimEnd('\\', '/') + "\\*.inf", "/subdirs"];

    public static readonly string[] ScanArgs = ["/scan-devices"];

    public static string[] DeleteArgs(string oemInf)
    {
        RequireOem(oemInf);
        return ["/delete-driver", oemInf.Trim(), "/uninstall", "/force"];
    }

    static void RequireOem(string inf)
    {
        if (!IsOemInf(inf)) throw new ArgumentException("Yalnızca oemNN.inf paketleri: " + inf, nameof(inf));
    }

    /// <summary>
    /// A timeout counts as Failed whatever the exit code. Both reboot codes mean success that needs
    /// a restart, and 259 means nothing was applied.
    /// </summary>
    public static PnpUtilOutcome Interpret(int exitCode, bool timedOut = false) => timedOut ? PnpUtilOutcome.Failed : exitCode switch
    {
        0 => PnpUtilOutcome.Ok,
        ErrorSuccessRebootInitiated or ErrorSuccessRebootRequired => PnpUtilOutcome.OkRebootRequired,
        ErrorNoMoreItems => PnpUtilOutcome.NothingApplied,
        _ => PnpUtilOutcome.Failed,
    };

    public static string Describe(int exitCode) => exitCode switch
    {
        2 => Core.Localization.L.T("dosya bulunamadı"),
        5 => Core.Localization.L.T("erişim reddedildi (yönetici gerekir)"),
        87 => Core.Localization.L.T("geçersiz bağımsız değişken"),
        1223 => Core.Localization.L.T("yetki yükseltme iptal edildi"),
        _ => L.T($"çıkış kodu {exitCode}"),
    };
}
