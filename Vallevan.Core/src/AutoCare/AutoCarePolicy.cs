using Vallevan.Core.Modules;

namespace Vallevan.Core.AutoCare;

/// <summary>Bir bulgu otomatik bakımda ne olur — sınıflandırma. Davranış: <c>classify</c>.</summary>
public readonly record struct AutoCareDecision(AutoCareAction Action, AutoCareReason Reason);

/// <summary>
/// Hangi bulgunun otomatik bakımda nasıl davranacağını belirleyen saf sınıflandırma. Kurallar
/// <b>sırayla</b> uygulanır:
/// fixable değilse → skip; kapsam dışı → skip; personel verisi → ask; ertelenmiş → skip;
/// <c>SafeToAutoApply</c> → apply; Temizlik → varsayılan seçili değilse skip, seçiliyse apply;
/// önem en az <see cref="Severity.Medium"/> → ask; kalanı skip.
/// Bulguların hangi koşuda işlendiği ise <see cref="AutoCareRunner"/>'ın işi.
/// </summary>
public static class AutoCarePolicy
{
    // Temizlik sayılan modüller. Optimizasyon = kapsamdaki diğer modüller.
    public static readonly IReadOnlySet<string> CleanupModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "junk", "packages", "privacy", "registry", "shortcuts", "driverstore",
    };

    /// <summary>Otomatik bakımın <b>her koşuda</b> taradığı modüller.</summary>
    public static readonly IReadOnlyList<string> ScannedModules =
    [
        "junk", "packages", "privacy", "registry", "shortcuts", "driverstore",
        "updates", "security", "antitracking", "health", "backup", "diskopt", "drivers",
        "preinstalled", "leftovers",
    ];

    /// <summary>
    /// <see cref="AutoCareTrigger.LowDisk"/>'te taranan modüller — <b>yalnız</b> boş alan
    /// kazandıran Temizlik modülleri.
    /// </summary>
    public static readonly IReadOnlyList<string> CleanupOnlyModules =
    [
        "junk", "packages", "privacy", "driverstore",
    ];

    /// <summary>Anahtar biçimi "modül:kimlik" — değişmez kuralı.</summary>
    public static string KeyOf(string moduleId, Finding finding) => moduleId + ":" + finding.Id;

    /// <summary>
    /// The order of these checks is the policy itself; moving one changes results, e.g. personal
    /// data must be checked before SafeToAutoApply so it is always asked about.
    /// </summary>
    public static AutoCareDecision Classify(string moduleId, Finding finding)
    {
        if (!finding.CanFix)
            return new(AutoCareAction.Skip, AutoCareReason.NotFixable);

        // A module outside ScannedModules is skipped even when its finding is marked safe, because
        // this check comes before SafeToAutoApply.
        if (!ScannedModules.Contains(moduleId, StringComparer.OrdinalIgnoreCase))
            return new(AutoCareAction.Skip, AutoCareReason.ExcludedModule);

        if (finding.PersonalData)
            return new(AutoCareAction.Ask, AutoCareReason.PersonalData);

        // Deferred findings are skipped only after personal data has been handled, so a deferred
        // personal-data finding is still asked about.
        if (finding.DeferInAutoCare)
            return new(AutoCareAction.Skip, AutoCareReason.InUse);

        if (finding.SafeToAutoApply)
            return new(AutoCareAction.Apply, AutoCareReason.Protection);

        // Cleanup findings never reach the severity check, so a High-severity cleanup row that is
        // not selected by default is skipped, not asked.
        if (CleanupModules.Contains(moduleId))
        {
            // Varsayılan olarak seçili gelmeyen satır, kullanıcı seçmedikçe otomatik uygulanmaz.
            if (!finding.SelectedByDefault)
                return new(AutoCareAction.Skip, AutoCareReason.UserOptIn);
            return new(AutoCareAction.Apply, AutoCareReason.Cleanup);
        }

        // Severity below Medium with no other rule matching falls through to skip.
        if (finding.Severity >= Severity.Medium)
            return new(AutoCareAction.Ask, AutoCareReason.Disable);

        return new(AutoCareAction.Skip, AutoCareReason.NotRecommended);
    }
}
