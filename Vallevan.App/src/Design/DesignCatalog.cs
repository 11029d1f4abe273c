/*
 * Builds two sample cleanup modules whose Findings lambdas create new lists on each call through
 * F. Every sample finding has low severity and can be fixed. The junk module's journal entry and
 * both large files are not safe to apply automatically, and the large files are also not ticked by
 * default. The large-file module stays out of quick care.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.App.Design;

/// <summary>The sample Linux care modules of the design platform (VALLEVAN_SAHTE).</summary>
internal static class DesignCatalog
{
    /// <summary>
    /// A binary megabyte as a long, so 5_800 * MB (6,081,740,800 bytes) does not overflow int.
    /// </summary>
    private const long MB = 1024L * 1024;

    public static IReadOnlyList<ICareModule> CreateModules() =>
    [
        new DesignModule(new DesignModuleSpec
        {
            Id = "junk", Name = L.T("Gereksiz Dosyalar"), Description = L.T("Önbellekler, geçici dosyalar ve eski günlükler."),
            Category = ModuleCategory.Cleanup,
            ProgressMessages = [L.T("Önbellekler"), L.T("Geçici dosyalar"), L.T("Günlükler")],
            Findings = () =>
            [
                F("junk", "cache:thumbnails", L.T("Önbellekler"), L.T("Küçük resim önbelleği"), "~/.cache/thumbnails", 240 * MB),
                F("junk", "cache:pip", L.T("Önbellekler"), L.T("pip önbelleği"), "~/.cache/pip", 610 * MB),
                F("junk", "logs:journal", L.T("Günlükler"), L.T("Eski sistem günlükleri"), "/var/log/journal", 1_200 * MB, safe: false),
            ],
        }),
        new DesignModule(new DesignModuleSpec
        {
            Id = "largefiles", Name = L.T("Büyük Dosyalar"), Description = L.T("Yer kaplayan büyük dosyalar."), Category = ModuleCategory.Cleanup,
            ProgressMessages = [L.T("Dosyalar")],
            IncludedInQuickCare = false, FixVerb = L.T("Çöpe taşı"),
            Findings = () =>
            [
                F("largefiles", "big:iso", L.T("Disk kalıpları"), "ubuntu-24.04.iso", "~/İndirilenler/ubuntu-24.04.iso", 5_800 * MB,
                    safe: false, selected: false),
                F("largefiles", "big:mkv", L.T("Videolar"), "tatil.mkv", "~/Videolar/tatil.mkv", 2_100 * MB, safe: false, selected: false),
            ],
        }),
    ];

    /// <summary>
    /// Builds one finding; safe and selected default to true, and callers pass false to mark a
    /// finding as risky or unticked.
    /// </summary>
    private static Finding F(string module, string id, string group, string title, string path, long bytes, bool safe = true,
        bool selected = true) => new()
    {
        Id = id, ModuleId = module, Group = group, Title = title, Path = path, SizeBytes = bytes,
        Severity = Severity.Low, CanFix = true, SelectedByDefault = selected, SafeToAutoApply = safe,
    };
}
