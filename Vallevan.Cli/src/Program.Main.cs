/*
 * Entry point of the command-line tool: it reads the language flag, builds the application paths
 * and settings, checks the license, then sends the first remaining argument to one command handler
 * and returns its exit code. The language is set twice, once before settings exist and again after
 * they load. Commands share one platform, history, journal and engine instance and a single
 * cancellation token tied to Ctrl+C. Exit codes used here are 0 for explicit help, 2 for usage
 * errors, 3 for a blocked license and 130 for cancellation; other codes come from the handlers.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Engine;
using Vallevan.Core.Hardware;
using Vallevan.Core.Journal;
using Vallevan.Core.Licensing;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Core.Security;
using Vallevan.Core.Settings;
using Vallevan.Hosting;

namespace Vallevan.Cli;

/// <summary>
/// Vallevan'ın komut satırı arayüzü (CLI).
///
/// Tüm çıktılar yerelleştirme üzerinden üretilir (<see cref="L"/>);
/// etkin dil <c>--dil</c> bayrağı → ayarlı dil → işletim sistemi varsayılanı
/// sırasıyla çözümlenir (<see cref="LanguageSelection"/>).
/// </summary>
internal static partial class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Konsol çıktısı UTF-8.
        Console.OutputEncoding = Encoding.UTF8;

        // --dil bayrağı her şeyden önce ayıklanır ve sürece uygulanır.
        args = LanguageSelection.ExtractFlag(args, out var langArg);
        // No settings are loaded yet, so only the flag or the OS default applies; the Linux helper
        // branch below runs under this language.
        LanguageSelection.ApplyToProcess(null, langArg);

        // Helper mode is checked before options, settings or the license are read, so it returns
        // without touching any of them.
        if (OperatingSystem.IsLinux() && Vallevan.Linux.HelperMode.IsRequested(args))
            return await Vallevan.Linux.HelperMode.RunAsync();

        var rest = args.ToList();
        // --ev and --ayar are read from the mutable copy before the command word is taken from
        // rest[0].
        var home = TakeOption(rest, "--ev");
        var configArg = TakeOption(rest, "--ayar");
        var defaults = AppPaths.Default();
        // A custom --ayar directory passes null for the cache directory instead of the default
        // one.
        var paths = new AppPaths(
            home: home ?? defaults.Home,
            configDir: configArg ?? defaults.ConfigDir,
            cacheDir: configArg is null ? defaults.CacheDir : null);

        var settingsStore = new SettingsStore(paths);
        // Reapplied once the stored language is known; the flag is passed again so it still takes
        // precedence over the setting.
        LanguageSelection.ApplyToProcess(settingsStore.Current.Language, langArg);

        // Geçersiz --dil değeri kullanım hatası (2) ile reddedilir.
        if (langArg is not null && LanguageSelection.Normalize(langArg) is null)
        {
            // The value is rejected only after the language is resolved, so this message is
            // written in the setting or OS language rather than the bad flag.
            Console.Error.WriteLine(L.T($"Bilinmeyen dil: \"{langArg}\". Geçerli değerler: en, tr, sistem."));
            return 2;
        }

        if (rest.Count == 0 || rest[0] is "-h" or "--help" or "yardım" or "yardim" or "help")
        {
            Console.WriteLine(UsageText);
            // A bare call with no command counts as a usage error (2), while an explicit help word
            // succeeds (0).
            return rest.Count == 0 ? 2 : 0;
        }

        // Lisans alt komutları lisans geçidinden ÖNCE: lisans yokken de kullanılabilsin.
        if (rest[0] is "lisans" or "license")
            return await LicenseCommandAsync(paths, rest.Skip(1).ToList());

        // The gate holds for every command but the listed ones, which skip the offline check and
        // run under a one-day trial state, so they work with no license at all.
        var license = rest[0] is "modüller" or "moduller" or "modules" or "acikla" or "açıkla" or "explain"
            ? new LicenseState(LicenseKind.Trial, DaysLeft: 1, EndsAt: null, Reason: LockReason.None)
            : LicenseGate.CheckOffline(paths);
        // A refused license prints the reason and how to sign in, and returns 3 before any
        // platform object is built.
        if (!license.IsAllowed)
        {
            Console.Error.WriteLine(LicenseGate.Describe(license));
            Console.Error.WriteLine(L.T("Durum için: vallevan-cli lisans · Hesabınızla (Google/Apple) açmak için: vallevan-cli lisans giris"));
            return 3;
        }

        // The engine shares the same history and journal objects; the drivers command also
        // receives the journal directly.
        var history = new CareHistoryStore(paths);
        var journal = new ChangeJournal(paths);
        var platform = PlatformFactory.Create(paths, settingsStore);
        var engine = new CareEngine(platform, history, journal);
        using var cts = new CancellationTokenSource();
        try
        {
            // Setting e.Cancel keeps the process alive on Ctrl+C; the token is cancelled instead,
            // and a handler that throws OperationCanceledException lands in the catch below.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            switch (rest[0])
            {
                case "sistem-bilgisi" or "sistem" or "system-info":
                    return await SystemInfoAsync(platform, rest.Skip(1).ToList(), cts.Token);
                case "bilgi" or "info":
                    return await RunStatusAsync(platform, history, cts.Token);
                case "modüller" or "modules" or "moduller":
                    // Modules and Explain run synchronously and take no token, so Ctrl+C does not
                    // reach them through cts.
                    return Modules(platform);

                case "tara" or "scan":
                    return await ScanAndPrint(engine, rest.Skip(1).ToList(), cts.Token);
                case "temizle" or "clean":
                    return await RunOptimizeAsync(engine, rest.Skip(1).ToList(), cts.Token);
                case "otonom" or "autocare":
                    // Only the first argument after the command is passed; any further arguments
                    // are dropped.
                    return await RunAutoCareAsync(paths, engine, rest.Skip(1).FirstOrDefault(), cts.Token);

                case "monitor" or "izle":
                    return await MonitorAsync(platform, rest.Skip(1).FirstOrDefault(), cts.Token);
                case "disk-haritasi" or "disk-haritası" or "disk-map":
                    return await RunDiskMapAsync(paths, rest.Skip(1).ToList(), cts.Token);
                case "zamanla" or "schedule":
                    // With no subcommand the schedule command gets "durum", for example
                    // "vallevan-cli zamanla" behaves like "zamanla durum".
                    return await Zamanla(platform, rest.Skip(1).FirstOrDefault() ?? "durum", cts.Token);

                case "rapor" or "report":
                    return await ReportAsync(rest.Skip(1).ToList(), engine, cts.Token);

                case "güncelle" or "guncelle" or "update":
                    return await RunSelfUpdateAsync(rest.Skip(1).ToList(), platform, cts.Token);
                case "güncellemeler" or "guncellemeler" or "software-updates":
                    return await RunProgramUpdatesAsync(rest.Skip(1).ToList(), engine, cts.Token);

                case "dns-testi" or "dns-test" or "dns":
                    return await RunDnsTestAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "parola-denetle" or "password-check":
                    return await PasswordCheckAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "kaldır" or "kaldir" or "uninstall":
                    return await UninstallProgramAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "izle-kur" or "monitor-install":
                    return await InstallMonitorAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "parçala" or "parcala" or "shred":
                    return await ShredPaths(engine, rest.Skip(1).ToList(), cts.Token);

                case "değişiklikler" or "degisiklikler" or "changes":
                    return await RunJournalAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "programlar" or "programs":
                    return await ProgramsAsync(engine, rest.Skip(1).ToList(), cts.Token);

                case "sürücüler" or "suruculer" or "drivers":
                    return await RunDriversAsync(engine, rest.Skip(1).ToList(), journal, cts.Token);

                case "baslangic-izle" or "başlangıç-izle" or "startup-watch":
                    return await RunWatchStartupAsync(rest.Skip(1).ToList(), platform, cts.Token);

                case "açıkla" or "acikla" or "explain":
                    return Explain(platform, rest.Skip(1).ToList());

                case "telefonlar" or "phones":
                    return PhonesCommand.Run(platform, rest.Skip(1).ToList());

                case "indir" or "download":
                    // Passes a three-part version string such as "1.4.2", or null when the
                    // assembly has no version.
                    DownloadHosting.Configure(typeof(Program).Assembly.GetName().Version?.ToString(3));
                    return await DownloadCommand.RunAsync(paths, rest.Skip(1).ToList(), cts.Token);

                default:
                    // An unknown command gets the same exit code (2) as a bad language value,
                    // after the usage text.
                    Console.Error.WriteLine(L.T($"Bilinmeyen komut: {rest[0]}\n"));
                    Console.WriteLine(UsageText);
                    return 2;
            }
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine(L.T("İptal edildi."));
            // 130 is the usual shell code for a process stopped by Ctrl+C (128 plus SIGINT 2).
            return 130;
        }
    }
}
