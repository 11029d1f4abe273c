/*
 * Implements two command-line actions: a disk usage map of a folder, and a DNS resolver speed test
 * that can also switch, reset or restore the system DNS. The disk map parses its options, scans
 * with live progress on standard error, then prints totals, a depth-limited folder tree and the
 * largest files. The DNS test finds the platform's DnsModule. If a change flag is given it hands
 * off to DnsChangeAsync; otherwise it benchmarks the resolvers and prints a ranked table with a
 * recommendation. Exit codes are 0 for success, 1 for refusal, unsupported or failure, and 2 for
 * bad input.
 */
using Vallevan.Cli;
using Vallevan.Core;
using Vallevan.Core.DiskMap;
using Vallevan.Core.Drivers;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Core.Security;
using Vallevan.Core.Util;
using Vallevan.Hosting;
using Microsoft.Win32;

namespace Vallevan.Cli;

internal static partial class Program
{
    private static async Task<int> RunDiskMapAsync(AppPaths paths, List<string> args, CancellationToken ct)
    {
        var depthText = TakeOption(args, "--derinlik");
        // The Turkish-letter spelling of the option is only consulted when the ASCII spelling is
        // absent.
        var bigText = TakeOption(args, "--en-buyuk") ?? TakeOption(args, "--en-büyük");
        // Either count failing validation prints usage and exits with 2 before any scanning
        // starts.
        if (!TryPositive(depthText, 2, out var depth) || !TryPositive(bigText, 20, out var biggest))
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli disk-haritasi [yol] [--derinlik N] [--en-buyuk N] (N pozitif tamsayı)"));
            return 2;
        }

        var root = args.FirstOrDefault(arg => !arg.StartsWith("--"));
        // A given path is expanded by AppPaths and made absolute. With no path, the home folder is
        // scanned.
        var folder = root is not null ? Path.GetFullPath(paths.Expand(root)) : paths.Home;
        if (!Directory.Exists(folder))
        {
            Console.Error.WriteLine(L.T($"Klasör bulunamadı: {folder}"));
            return 2;
        }

        // The same count is passed to the scanner and used at the end to cap how many largest
        // files are printed.
        var scanner = DiskMapFactory.CreateScanner(biggest);
        // The carriage return plus the ANSI erase-line sequence make each progress update
        // overwrite one line on standard error. The later write of the same sequence wipes it
        // before the report goes to standard output.
        var progress = new ConsoleProgress<DiskScanProgress>(p =>
            Console.Error.Write($"\r\x1b[K{p.Files} {L.T("dosya")}, {SizeFormatter.Format(p.Bytes)} — " +
                $"{PathUtil.Ellipsize(p.CurrentPath ?? "", 64)}"));
        var result = await scanner.ScanAsync(folder, progress, ct);
        Console.Error.Write("\r\x1b[K");

        Console.WriteLine(L.T($"Disk haritası: {result.Root.FullPath} — {SizeFormatter.Format(result.TotalBytes)} · {result.TotalFiles:N0} dosya · {result.TotalFolders:N0} klasör · {TimeFormatter.Duration(result.Duration)}"));
        // Unreadable folders are left out of the totals, and only the first sample path is shown.
        if (result.UnreadableCount > 0)
            Console.WriteLine(L.T($"   ! {result.UnreadableCount:N0} klasör okunamadı (izin yok), sayılmadı; ilki: {result.UnreadableSamples.FirstOrDefault()}"));
        // Only the first five skipped mount points are listed.
        foreach (var mount in result.SkippedMounts.Take(5))
            Console.WriteLine(L.T($"   ! Başka dosya sistemi, girilmedi: {mount}"));
        Console.WriteLine();
        Console.WriteLine(L.T("En büyük klasörler:"));
        PrintTree(result.Root, 0);
        Console.WriteLine();
        Console.WriteLine(L.T("En büyük dosyalar:"));
        var dateFormat = L.IsEnglish ? "yyyy-MM-dd" : "dd.MM.yyyy";
        foreach (var file in result.LargestFiles.Take(biggest))
            Console.WriteLine($"{SizeFormatter.Format(file.Bytes),10}  {file.LastWriteUtc.ToLocalTime().ToString(dateFormat, L.Culture)}  {paths.Shorten(file.Path)}");
        return 0;

        void PrintTree(DiskMapNode folder, int level)
        {
            // At most 12 children are printed per level, down to --derinlik levels (the scanner
            // keeps the whole tree).
            foreach (var child in folder.Children.Take(12))
            {
                Console.WriteLine($"{new string(' ', level * 2)}{SizeFormatter.Format(child.Bytes),10}  {child.Name}");
                // The recursion stops once the next level would reach depth. For example, depth 2
                // prints the root's children at level 0 and their children at level 1, then stops.
                if (level + 1 < depth) PrintTree(child, level + 1);
            }
        }
    }

    /// <summary>
    /// DNS hız testi — medyan yanıt süresine göre en hızlı resolver önerilir; istenirse seçilir
    /// ve Vallevan'tan önceki ayarı kaydedilerek geri alınabilir.
    /// </summary>
    private static async Task<int> RunDnsTestAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        var dns = engine.Platform.Modules.OfType<DnsModule>().FirstOrDefault();
        if (dns is null)
        {
            Console.Error.WriteLine(L.T("Bu platformda DNS hız testi yok."));
            return 1;
        }

        // List.Remove returns whether the flag was present, so each flag is detected and consumed
        // in one step.
        var yes = args.Remove("--evet");
        var use = TakeOption(args, "--kullan");
        var automatic = args.Remove("--otomatik");
        var undo = args.Remove("--geri-al");
        // Any change flag skips the benchmark entirely.
        if (use is not null || automatic || undo)
            return await DnsChangeAsync(engine, dns, use, automatic, undo, yes, ct);

        Console.WriteLine(DnsModule.PrivacyNote);
        var progress = new ConsoleProgress<DnsBenchmarkProgress>(p =>
            Console.Error.Write($"\r\x1b[K[{p.ResolversDone}/{p.ResolversTotal}] {PathUtil.Ellipsize(p.Current, 60)} ({SizeFormatter.Percent(p.Fraction)})"));
        var result = await dns.RunTestAsync(progress, ct);
        Console.Error.Write("\r\x1b[K");

        PrintDnsState(result.State);
        Console.WriteLine();
        var server = L.T("Sunucu");
        var median = L.T("Medyan");
        var fail = L.T("Başarısız");
        var note = L.T("Not");
        // Column widths here match the row format below, so the header lines up with the results.
        Console.WriteLine($"{"#",3}  {server,-36} {median,9} {"p90",9}  {fail,-16} {note}");
        foreach (var stats in result.Report.Results)
        {
            var target = stats.Target;
            // Entries with no rank show "-". An asterisk after the address marks the resolver
            // currently in use.
            var line = $"{stats.Rank?.ToString() ?? "-",3}  {target.Name + " · " + target.AddressText + (target.IsCurrent ? " *" : ""),-36} {DnsFormat.Ms(stats.MedianMs),9} {DnsFormat.Ms(stats.P90Ms),9}  {DnsFormat.Failures(stats),-16} {target.Note}";
            Console.WriteLine(line);
        }
        Console.WriteLine(L.T("     * şu an kullanılan · sıralama: medyan + başarısız sorgu cezası (her biri zaman aşımı kadar) · yerel önbellek sıralanmaz"));
        Console.WriteLine();
        Console.WriteLine(result.Report.Recommendation.Text);
        if (result.Report.Recommendation.Suggested is { } suggested)
            Console.WriteLine(L.T($"Geçmek için: vallevan-cli dns-testi --kullan {suggested.Target.AddressText}"));
        foreach (var warning in result.State.Warnings)
            Console.WriteLine("! " + warning);
        // The reason is printed only when changing DNS is not possible and a reason was supplied.
        if (!result.State.CanChange && result.State.CannotChangeReason is not null)
            Console.WriteLine("! " + result.State.CannotChangeReason);
        Console.WriteLine(L.T($"Süre: {TimeFormatter.Duration(result.Report.Duration)}"));
        return 0;
    }

    internal static async Task<int> DnsChangeAsync(CareEngine engine, DnsModule dns, string? use, bool automatic, bool undo, bool yes, CancellationToken ct)
    {
        // These stay empty unless --kullan was given. TryResolve fills them from a provider name
        // or a literal address.
        IReadOnlyList<string> resolvers = Array.Empty<string>();
        var name = "";
        if (use is not null && !DnsProviders.TryResolve(use, out resolvers!, out name))
        {
            Console.Error.WriteLine(L.T($"Tanınmayan DNS: {use} (cloudflare, google, quad9, adguard, cloudflare-aile ya da 1.2.3.4 biçiminde adres)"));
            return 2;
        }

        // The current state is read only after the argument is validated, so an unrecognised name
        // exits with 2 before the network settings are queried.
        var state = await dns.ReadStateAsync(ct);
        PrintDnsState(state);
        if (!state.CanChange)
        {
            Console.Error.WriteLine(state.CannotChangeReason);
            return 1;
        }

        // Asking to undo when nothing was saved is reported as a success with code 0, not as an
        // error.
        if (use is null && undo && dns.SavedPrevious.Count == 0)
        {
            Console.WriteLine(L.T("Geri alınacak bir DNS değişikliği yok."));
            return 0;
        }

        Console.WriteLine(L.T("Yapılacak:"));
        // The precedence is --kullan, then --otomatik, then --geri-al. The same order is repeated
        // when the action runs and when it is named, so the plan shown matches what is done.
        if (use is not null)
        {
            foreach (var target in state.Connections)
                Console.WriteLine($"   {target.Label}: {target.Describe()} → {string.Join(", ", resolvers)} ({name})");
        }
        else if (automatic)
        {
            foreach (var target in state.Connections)
                Console.WriteLine(L.T($"   {target.Label}: {target.Describe()} → otomatik (DHCP)"));
        }
        else
        {
            foreach (var target in dns.SavedPrevious)
                Console.WriteLine(L.T($"   {target.Label}: → {target.Describe()} (Vallevan'tan önceki ayar)"));
        }
        if (use is not null || automatic)
            Console.WriteLine(L.T("   Önceki ayar kaydedilir; \"vallevan-cli dns-testi --geri-al\" ile dönülür."));
        // --evet skips the prompt. Declining returns 1 without changing anything.
        if (!yes && !Confirm(L.T($"Ağ ayarı değişecek ({state.Mechanism}). Devam edilsin mi? [e/H] ")))
            return 1;

        var outcome = use is not null
            ? await dns.UseAsync(resolvers, name, ct)
            : automatic
                ? await dns.ResetToAutomaticAsync(ct)
                : await dns.UndoAsync(ct);
        (outcome.Success ? Console.Out : Console.Error).WriteLine(outcome.Message);
        var actionName = use is not null
            ? L.T($"DNS {name} olarak değiştirildi ({string.Join(", ", resolvers)})")
            : automatic ? L.T("DNS otomatiğe (DHCP) döndürüldü") : L.T("DNS Vallevan'tan önceki ayarına döndürüldü");
        // A change is logged with its success flag, even when it failed, but only when the outcome
        // carries a prior state.
        if (outcome.Before is not null)
            engine.RecordChange(dns, actionName, outcome.Success, outcome.Message, dns.DescribeChange(outcome, actionName));
        return outcome.Success ? 0 : 1;
    }
}
