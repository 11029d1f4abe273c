/*
 * Checks a password for leaks only when asked: a scan returns one fixed informational finding, and
 * CheckAsync runs the real check through a PasswordLeakChecker from a factory. The caller's char
 * array is wiped in a finally block whatever the outcome, including empty input, checker errors
 * and cancellation. The default factory passes the version of the entry assembly, falling back to
 * this module's own assembly when GetEntryAssembly returns null. The module is left out of quick
 * care and offers no fix.
 */
using System.Reflection;
using Vallevan.Core.Localization;
using Vallevan.Core.Security;
using Vallevan.Core.Update;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Parolada sızıntı denetimi. Tarama yalnızca kullanım bilgisi verir;
/// denetimin kendisi istenince <see cref="CheckAsync"/> ile yapılır.
/// </summary>
public sealed class PasswordCheckModule : CareModuleBase
{
    public const string ModuleId = "password-check";

    private readonly Func<PasswordLeakChecker> _checkerFactory;

    public static string HowItWorks => L.T(
        "Parolanız bu bilgisayarda SHA-1 ile özetlenir: 40 karakterlik bir parmak izi (ör. \"parola\" → " +
        "83592796BC…). Sunucuya yalnızca bu özetin ilk 5 karakteri gider. Have I Been Pwned, bilinen " +
        "sızıntılardaki özetlerden bu 5 karakterle başlayan yüzlercesinin kalan 35 karakterini ve kaç " +
        "kez görüldüklerini geri gönderir; sizinkinin listede olup olmadığına Vallevan burada bakar. Sunucu " +
        "hangi özeti aradığınızı bilemez (buna k-anonimlik denir): aynı 5 karakterle başlayan yüzlerce " +
        "parola vardır. \"Add-Padding\" başlığıyla yanıta sahte satırlar da eklenir, böylece yanıtın boyu " +
        "da bir şey ele vermez.");

    public static string WhatIsSent => L.T(
        "Gönderilen tek istek: GET https://api.pwnedpasswords.com/range/XXXXX (XXXXX = özetin ilk 5 " +
        "karakteri), başlıklar \"Add-Padding: true\" ve \"User-Agent: Vallevan/<sürüm> (<işletim sistemi>)\". " +
        "Parolanın kendisi, özetin geri kalanı, çerez, makine ya da kullanıcı adı gönderilmez. Parola " +
        "saklanmaz, günlüğe ya da panoya yazılmaz; denetimden sonra kutu boşaltılır ve Vallevan'ın kopyaları " +
        "sıfırlanır.");

    public PasswordCheckModule(Func<PasswordLeakChecker>? checkerFactory = null)
    {
        // A test or caller can inject a factory; each CheckAsync call creates a new checker and
        // disposes it when that call ends.
        _checkerFactory = checkerFactory
                          ?? (() => new PasswordLeakChecker(
                              AppVersion.Of(Assembly.GetEntryAssembly() ?? typeof(PasswordCheckModule).Assembly)));
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Parola Sızıntı Denetimi");

    public override string Description => L.T(
        "Bir parolanın bilinen veri sızıntılarında görülüp görülmediğini Have I Been Pwned ile denetler. " +
        "Parola bu bilgisayardan çıkmaz: yalnızca özetinin ilk 5 karakteri gönderilir, o da yalnızca siz " +
        "\"Denetle\"ye basınca.");

    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>Sızıntı denetimi tarama değil, isteyerek yapılan bir kontrol.</summary>
    public override bool IncludedInQuickCare => false;

    public override bool SupportsFix => false;

    /// <summary>
    /// Parolayı denetler; sonuç ne olursa olsun dizi en sonunda sıfırlanır.
    /// </summary>
    public async Task<PasswordCheckResult> CheckAsync(char[] password, CancellationToken ct)
    {
        try
        {
            // An empty array throws before any checker is created; the finally block still runs,
            // and the exception reaches the caller.
            if (password.Length == 0)
            {
                throw new PasswordCheckException(L.T("Parola girilmedi."));
            }

            using var checker = _checkerFactory();
            // The checker is disposed only after its awaited check completes or throws.
            return await checker.CheckAsync(password, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs after the check has finished or failed, so the array is never cleared while the
            // checker may still be reading it; the caller's array is left wiped, not just a copy.
            PwnedPasswordRules.Wipe(password);
        }
    }

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Finding>>(new[]
        {
            new Finding
            {
                // A fixed id, with CanFix and SelectedByDefault both false, so this finding is
                // only informational and is never picked for a fix.
                Id = "info",
                ModuleId = Id,
                Group = L.T("Nasıl kullanılır"),
                Title = L.T("Denetim yalnızca istenince yapılır"),
                Detail = L.T(
                    "Araçlar › Parola Sızıntı Denetimi sayfasında ya da \"vallevan-cli parola-denetle\" ile bir " +
                    "parola girin. Taramada hiçbir şey gönderilmez."),
                CanFix = false,
                SelectedByDefault = false
            }
        });
}
