/*
 * Shows a licensing window that either blocks the app after the trial or offers a subscription,
 * filling its texts through the localization helpers. Sign-in, sign-out and refresh all go through
 * RunAsync. RunAsync disables the two action buttons and awaits the manager call. If the returned
 * state allows use, it sets Unlocked and closes the window; otherwise it shows the reason or an
 * error. The close button and each new sign-in cancel any pending sign-in through _signIn.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Vallevan.Core.Licensing;
using Vallevan.Core.Localization;

namespace Vallevan.App.Views;

/// <summary>
/// Lisans duvarı ve abonelik girişi.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseManager _manager;
    /// <summary>
    /// Token source of the latest sign-in attempt. It is replaced on each new attempt after the
    /// previous one is cancelled, so an earlier pending sign-in is told to stop.
    /// </summary>
    private CancellationTokenSource? _signIn;

    /// <summary>
    /// Set to true only in RunAsync, when an action returned a state whose IsAllowed is true.
    /// </summary>
    public bool Unlocked { get; private set; }

    /// <summary>
    /// Uses the default application paths and the non-blocking mode.
    /// </summary>
    public LicenseWindow() : this(new LicenseManager(Vallevan.Core.Platform.AppPaths.Default()), false) { }

    /// <summary>
    /// blocking selects the expired-trial title, shows the gate's reason text and labels the close
    /// button as exit.
    /// </summary>
    public LicenseWindow(LicenseManager manager, bool blocking)
    {
        InitializeComponent();
        _manager = manager;
        var state = manager.State;

        TitleText.Text = blocking ? L.T("Vallevan'ın deneme süresi doldu") : L.T("Vallevan'a abone olun");
        if (blocking)
        {
            ReasonText.Text = LicenseGate.Describe(state);
            ReasonText.IsVisible = true;
        }
        BodyText.Text = L.F(
            "Vallevan {0} gün ücretsiz denenebilir. Devam etmek için yıllık abonelik gerekir; Google Play veya App Store'dan alınan tek abonelik, aynı Google/Apple hesabıyla giriş yapılan Windows, Linux ve Android'de tam sürümü açar.",
            7);
        PriceText.Text = "• " + L.F("Yıllık abonelik: {0}", L.T("249,99 TL / yıl"));
        PlatformText.Text = "• " + L.T("Aynı hesapla Windows, Linux ve Android için geçerlidir (en çok 5 cihaz).");
        RenewText.Text = "• " + L.T("Abonelik her yıl otomatik yenilenir; Google Play veya App Store ayarlarından istediğiniz zaman iptal edebilirsiniz.");
        HowText.Text = L.T("Windows ve Linux'ta abonelik satın alınmaz: Vallevan'ı Android telefona Google Play'den kurup oradan abone olun, sonra burada aynı Google veya Apple hesabıyla giriş yapın.");
        SignInHint.Text = L.T("Zaten abone misiniz? Hesabınızla giriş yapın; tarayıcı açılır, işlem bitince buraya dönersiniz.");
        // A signed-in account gets a sign-out button instead of sign-in, and the hint shows its
        // email (empty when null).
        if (manager.SignedIn)
        {
            SignInHint.Text = L.F("Giriş yapılan hesap: {0}", manager.AccountEmail ?? "");
            SignInButton.Content = L.T("Çıkış yap");
        }
        else
        {
            SignInButton.Content = L.T("Google veya Apple ile giriş yap");
        }
        RetryButton.Content = L.T("Yeniden dene");
        SiteButton.Content = L.T("Abonelik bilgisi");
        CloseButton.Content = blocking ? L.T("Çıkış") : L.T("Kapat");

        // Signing out closes the window after RunAsync whatever state results, so Unlocked is true
        // only if that state still allows use.
        SignInButton.Click += async (_, _) =>
        {
            if (_manager.SignedIn)
            {
                await RunAsync(() => _manager.SignOutAsync());
                Close();
                return;
            }
            _signIn?.Cancel();
            _signIn = new CancellationTokenSource();
            var ct = _signIn.Token;
            await RunAsync(() => _manager.SignInAsync(OpenPage, ct));
        };
        RetryButton.Click += async (_, _) => await RunAsync(() => _manager.RefreshAsync());
        SiteButton.Click += (_, _) => OpenPage("https://subscription.example/#abonelik");
        CloseButton.Click += (_, _) =>
        {
            _signIn?.Cancel();
            Close();
        };
    }

    /// <summary>
    /// Opens the URL through the shell so the default browser handles it. It is also passed to
    /// SignInAsync as the page opener, and any failure to start is swallowed.
    /// </summary>
    private static void OpenPage(string url)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Tarayıcı açılamadı; tekrar denenebilir.
        }
    }

    private async Task RunAsync(Func<Task<LicenseState>> action)
    {
        ErrorText.IsVisible = false;
        // Both buttons stay disabled until the call ends so requests cannot overlap. The finally
        // block re-enables them on every path, cancellation included.
        SignInButton.IsEnabled = RetryButton.IsEnabled = false;
        try
        {
            var state = await action();
            if (state.IsAllowed)
            {
                Unlocked = true;
                Close();
                return;
            }
            Show(LicenseGate.Describe(state));
        }
        catch (LicenseException e)
        {
            // A LicenseException's own message is shown as is, with a generic text when it is
            // empty.
            Show(string.IsNullOrEmpty(e.Message) ? L.T("İşlem tamamlanamadı.") : e.Message);
        }
        catch (OperationCanceledException)
        {
            // Kullanıcı vazgeçti.
        }
        catch (Exception)
        {
            // Any other exception is reported as a connection problem.
            Show(L.T("Sunucuya ulaşılamadı. İnternet bağlantınızı denetleyip yeniden deneyin."));
        }
        finally
        {
            SignInButton.IsEnabled = RetryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// RunAsync hides this error line again at the start of the next action.
    /// </summary>
    private void Show(string text)
    {
        ErrorText.Text = text;
        ErrorText.IsVisible = true;
    }
}
