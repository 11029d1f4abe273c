/*
 * Runs the licence subcommand: it picks a verb (durum when none is given), calls the matching
 * LicenseManager operation, turns each failure type into an exit code, and then prints the state
 * and the signed-in account. Sign-out, refresh and sign-in first read the stored state through
 * LoadOffline before the online call. All of them share one cancellation token, and Ctrl+C cancels
 * that token.
 */
using Vallevan.Core.Licensing;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// `lisans [durum|giris|cikis|yenile]`: shows the licence state offline, signs in through the
    /// browser (Google/Apple account), signs out, or asks the server again. Runs before the gate.
    /// Exit codes: 0 use allowed, 3 licence blocks use, 1 server/sign-in error, 2 unknown verb.
    /// </summary>
    private static async Task<int> LicenseCommandAsync(AppPaths paths, List<string> args)
    {
        var manager = new LicenseManager(paths);
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the pending await sees the cancelled token
        // and the OperationCanceledException branch returns 130.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var verb = args.FirstOrDefault() ?? "durum";
        LicenseState state;
        try
        {
            // An unknown verb yields LicenseState.Loading as a marker, which is checked after the
            // try block; only durum avoids the network entirely.
            state = verb switch
            {
                "durum" or "status" => manager.LoadOffline(),
                "giris" or "giriş" or "login" => await SignInAsync(),
                "cikis" or "çıkış" or "logout" => await LoadThen(() => manager.SignOutAsync(cts.Token)),
                "yenile" or "refresh" => await LoadThen(() => manager.RefreshAsync(cts.Token)),
                _ => LicenseState.Loading,
            };
        }
        catch (LicenseException e)
        {
            // Falls back to a generic message when the exception carries no text of its own.
            Console.Error.WriteLine(string.IsNullOrEmpty(e.Message) ? L.T("İşlem tamamlanamadı.") : e.Message);
            return 1;
        }
        catch (HttpRequestException)
        {
            Console.Error.WriteLine(L.T("Sunucuya ulaşılamadı. İnternet bağlantınızı denetleyip yeniden deneyin."));
            return 1;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine(L.T("İptal edildi."));
            // 130 is the shell convention for an interrupt by Ctrl+C (128 plus SIGINT's 2).
            return 130;
        }
        // A Loading state here is read as the unknown-verb marker set in the switch, and gives
        // exit 2.
        if (state.Kind == LicenseKind.Loading)
        {
            Console.Error.WriteLine(L.T($"Bilinmeyen lisans komutu: {verb} (durum, giris, cikis, yenile)"));
            return 2;
        }

        Console.WriteLine(LicenseGate.Describe(state));
        Console.WriteLine(manager.SignedIn
            ? L.T($"Giriş yapılan hesap: {manager.AccountEmail}")
            : L.T("Zaten abone misiniz? Hesabınızla giriş yapın: vallevan-cli lisans giris"));
        return state.IsAllowed ? 0 : 3;

        async Task<LicenseState> LoadThen(Func<Task<LicenseState>> action)
        {
            // Loads the stored state into the manager before the online action runs; the value
            // LoadOffline returns is discarded.
            manager.LoadOffline();
            return await action();
        }

        async Task<LicenseState> SignInAsync()
        {
            manager.LoadOffline();
            Console.WriteLine(L.T("Tarayıcıda hesabınızla (Google/Apple) giriş yapın; bitince buraya dönülür (vazgeçmek için Ctrl+C)."));
            // The URL is printed as well as opened, so it can be copied by hand.
            return await manager.SignInAsync(url =>
            {
                Console.WriteLine(url);
                ShellOpener.Open(url);
            }, cts.Token);
        }
    }
}
