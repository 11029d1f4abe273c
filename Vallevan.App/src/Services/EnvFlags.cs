using System;

namespace Vallevan.App.Services;

/// <summary>
/// Automation flags read from <c>VALLEVAN_*</c> environment variables: design / sample data,
/// scan or fix at startup, an automatic screenshot of a page, a forced theme and closing
/// after a number of seconds. A test aid, not an API contract.
/// <para>
/// <c>VALLEVAN_TEMA=Koyu|Acik|Sistem</c> (also English spelling) forces the theme at startup.
/// </para>
/// </summary>
public sealed record EnvFlags(
    bool ForceDesign,
    bool AutoScan,
    bool AutoFix,
    string? ScreenshotPath,
    string? Page,
    string? ThemeOverride,
    int? AutoExitSeconds)
{
    public static EnvFlags Read()
    {
        // The value is lower-cased before matching, so "KOYU" or "Dark" also work; the result uses
        // the spellings ThemeService.ToVariant accepts.
        string? theme = EnvValue("VALLEVAN_TEMA")?.ToLowerInvariant() switch
        {
            "koyu" or "dark" => "Koyu",
            "acik" or "açık" or "light" => "Açık",
            "sistem" or "system" => "Sistem",
            _ => null,
        };

        return new EnvFlags(
            ForceDesign: EnvBool("VALLEVAN_SAHTE"),
            AutoScan: EnvBool("VALLEVAN_OTOMATIK_TARA"),
            AutoFix: EnvBool("VALLEVAN_OTOMATIK_ONAR"),
            ScreenshotPath: EnvValue("VALLEVAN_EKRAN_GORUNTUSU"),
            Page: EnvValue("VALLEVAN_EKRAN_GORUNTUSU_SAYFA")?.ToLowerInvariant(),
            ThemeOverride: theme,
            AutoExitSeconds: int.TryParse(EnvValue("VALLEVAN_OTOMATIK_KAPAT"), out var s) && s > 0
                ? s
                : null);
    }

    /// <summary>
    /// Any automation flag is set: the shell runs unattended, so its background parts stay off
    /// (downloads, single-instance listener, auto-care agent, startup watch, phone link, browser
    /// integration, install offers). The licence window still attaches, and automated scans and
    /// fixes run only behind it.
    /// </summary>
    public bool IsAutomation => AutoScan || AutoFix || ScreenshotPath is not null || AutoExitSeconds is not null;

    internal static string? EnvValue(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Blank or whitespace-only variables count as unset; other values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>True only for exactly <c>1</c>, <c>true</c> or <c>evet</c>; unset or anything else is <c>false</c>.</summary>
    internal static bool EnvBool(string name)
    {
        var value = EnvValue(name);
        // The comparison is case-sensitive: "True", "TRUE" or "yes" all read as false.
        return value is "1" or "true" or "evet";
    }
}
