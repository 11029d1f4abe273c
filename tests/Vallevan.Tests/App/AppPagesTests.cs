using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Vallevan.App.Controls;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Security;
using Xunit;
using static Vallevan.Tests.App.AppShellTests;

namespace Vallevan.Tests.App;

/// <summary>Each module page opened from the sidebar as the main window opens it, on the Linux platform.</summary>
public class AppPagesTests
{
    /// <summary>
    /// Writes a zero-filled file of megabytes MiB (3 gives 3,145,728 bytes) and creates its parent
    /// folders. Path.Combine drops Home when relative is already rooted, which lets the disk map
    /// test plant files in its own temp folder.
    /// </summary>
    private static string Plant(Shell shell, string relative, int megabytes)
    {
        var path = Path.Combine(shell.Home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[megabytes * 1024 * 1024]);
        return path;
    }

    /// <summary>
    /// Navigates to the first sidebar item whose module matches, then lets the dispatcher render
    /// the page. IsType fails the test if the page that opened is of another type.
    /// </summary>
    private static T Open<T>(Shell shell, Func<ICareModule, bool> which) where T : ViewModelBase
    {
        shell.Vm.NavigateCommand.Execute(shell.Vm.Groups.SelectMany(g => g.Items).First(i => i.Module is { } m && which(m)));
        Dispatch();
        return Assert.IsType<T>(shell.Vm.CurrentPage);
    }

    [AvaloniaFact]
    public async Task ModulePage_ScansFixesPlantedFilesAndExplainsOne()
    {
        // With a 1 MB threshold the planted 3 MB file counts as large, and turning confirmation
        // off lets the fix run without a dialog.
        using var shell = new Shell(s => { s.LargeFileThresholdMb = 1; s.ConfirmBeforeFix = false; });
        var file = Plant(shell, "Videolar/tatil.mkv", 3);
        var page = Open<ModuleViewModel>(shell, m => m.Id == "largefiles");
        await page.ScanCommand.ExecuteAsync(null);
        var finding = page.Groups.SelectMany(g => g.Findings).Single(f => f.Path == file);
        // The explanation view only appears after the explanation is expanded and the dispatcher
        // runs.
        finding.Explanation!.IsExpanded = true;
        Dispatch();
        Assert.NotNull(shell.Find<ModuleView>());
        Assert.NotNull(shell.Find<ExplanationView>());
        Assert.False(string.IsNullOrEmpty(finding.Explanation.What));

        finding.IsSelected = true;
        await page.FixCommand.ExecuteAsync(null);

        Assert.False(File.Exists(file));
        Assert.True(page.HasFixSummary);
    }

    [AvaloniaFact]
    public async Task ModulePage_FirstScanFindingNothingShowsTheCleanNote()
    {
        using var shell = new Shell();
        var page = Open<ModuleViewModel>(shell, m => m.Id == "largefiles");

        await page.ScanCommand.ExecuteAsync(null);
        Dispatch();

        // The fresh home holds no large files, so the page must show the localized "nothing found"
        // text and that text must be visible.
        Assert.Equal(0, page.TotalCount);
        Assert.Contains(shell.Find<ModuleView>().GetVisualDescendants().OfType<TextBlock>(),
            t => t.Text == L.T("Sorun bulunamadı") && t.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task DiskMap_ScansAFolderAndDrillsIn()
    {
        // The temp folder lies outside the shell home, and the answering dialogs return it from
        // the folder picker.
        var root = Directory.CreateTempSubdirectory("vallevan-harita-").FullName;
        using var shell = new Shell(dialogs: new AnsweringDialogs(root));
        Plant(shell, Path.Combine(root, "buyuk", "bir.bin"), 2);
        Plant(shell, Path.Combine(root, "kucuk.bin"), 1);
        var map = Open<DiskMapViewModel>(shell, m => m.Id == "disk");

        await map.PickFolderCommand.ExecuteAsync(null);
        // The scan finishes in the background, so the test polls instead of awaiting the command.
        await Until(() => map.HasResults);
        Assert.NotEmpty(shell.Find<TreemapControl>().Tiles!);
        // Opening the "buyuk" folder should replace the entries with its contents, which include
        // bir.bin.
        map.OpenCommand.Execute(map.Entries.Single(e => e.IsFolder && e.Name == "buyuk"));
        await Until(() => map.Entries.Any(e => e.Name == "bir.bin"));

        Assert.Contains("buyuk", map.CurrentTitle);
        Directory.Delete(root, true);
    }

    /// <summary>Refuses everything outside the test's home (the Linux platform registers no shredder guard yet).</summary>
    private sealed class HomeOnly(string home) : Vallevan.Core.Shredding.IShredGuard
    {
        /// <summary>
        /// Returning null allows the path. The trailing "/" refuses the home folder itself and any
        /// sibling whose name merely starts with the same text.
        /// </summary>
        public string? Refuse(string fullPath, bool isDirectory) => fullPath.StartsWith(home + "/", StringComparison.Ordinal) ? null : "dışarıda";
    }

    [AvaloniaFact]
    public async Task Shredder_DestroysTheGivenFile()
    {
        using var shell = new Shell();
        var file = Plant(shell, "gizli.txt", 1);
        // The page is built directly rather than from the sidebar, so that it can use the
        // home-only guard.
        var page = new FileShredderViewModel(new FileShredderModule(new HomeOnly(shell.Home)), new AnsweringDialogs(),
            Vallevan.App.AppServices.Engine);
        shell.Window.Content = new FileShredderView { DataContext = page };
        page.AddPaths([file]);
        Assert.Single(page.Entries);

        await page.ShredCommand.ExecuteAsync(null);

        Assert.False(File.Exists(file));
        Assert.False(page.SummaryIsError);
    }

    /// <summary>The range service on this side: lists the password's hash suffix as seen 3 times.</summary>
    private sealed class RangeHandler(string hash) : HttpMessageHandler
    {
        /// <summary>
        /// Records every requested URI, so the test can check what left the process.
        /// </summary>
        public readonly List<Uri> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!);
            // The reply lists the real suffix with a count of 3 and one unrelated suffix, as a
            // range answer would.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new StringContent(hash[5..] + ":3\r\n0000000000000000000000000000000000A:1") });
        }
    }

    [AvaloniaFact]
    public async Task PasswordPage_ChecksThroughALocalHandler()
    {
        using var shell = new Shell();
        // Opening through the sidebar only checks that navigation yields this page type. The
        // checks below run on a separate instance wired to the local handler.
        Open<PasswordCheckViewModel>(shell, m => m is PasswordCheckModule);
        // SHA-1 of "parola" as uppercase hex; only its first five characters should be sent.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData("parola"u8));
        var handler = new RangeHandler(hash);
        var vm = new PasswordCheckViewModel(new PasswordCheckModule(() => new PasswordLeakChecker("test", handler)));
        var view = new PasswordCheckView { DataContext = vm };

        await vm.CheckAsync("parola".ToCharArray());

        // Exactly one request was made, and its last path segment is the five-character prefix,
        // not the full hash.
        Assert.Equal(hash[..5], Assert.Single(handler.Asked).Segments.Last());
        Assert.True(vm.ShowSeen);
        Assert.NotNull(view);
    }

    [AvaloniaFact]
    public async Task DnsPage_TestsResolversOnLoopback()
    {
        // Port 0 lets the system pick a free loopback port.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Echoing the query back keeps its id and question, so after the flag change below it
        // reads as a reply with no answers. The loop ends only when the disposed socket makes
        // ReceiveAsync throw.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var q = await udp.ReceiveAsync();
                var a = q.Buffer.ToArray();
                a[2] = 0x81; a[3] = 0x80; // response, recursion available, NOERROR
                await udp.SendAsync(a, q.RemoteEndPoint);
            }
        });
        using var shell = new Shell();
        // Set before the page opens, and process-wide, so it stays set after this test.
        Environment.SetEnvironmentVariable("VALLEVAN_YEREL_HEDEF", udp.Client.LocalEndPoint!.ToString());
        var page = Open<DnsViewModel>(shell, m => m is DnsModule);
        // The page starts loading as soon as it opens, so the test waits for that to end before
        // starting a run.
        await Until(() => !page.IsBusy);

        await page.StartCommand.ExecuteAsync(null);

        Assert.True(page.HasResults);
        Assert.Contains(page.Rows, r => !r.HasFailures);
    }

    [AvaloniaFact]
    public async Task DnsPage_ResultWithoutSuggestionShowsItsRecommendationBanner()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var q = await udp.ReceiveAsync();
                var a = q.Buffer.ToArray();
                a[2] = 0x81; a[3] = 0x80;
                await udp.SendAsync(a, q.RemoteEndPoint);
            }
        });
        using var shell = new Shell();
        Environment.SetEnvironmentVariable("VALLEVAN_YEREL_HEDEF", udp.Client.LocalEndPoint!.ToString());
        var page = Open<DnsViewModel>(shell, m => m is DnsModule);
        await Until(() => !page.IsBusy);

        await page.StartCommand.ExecuteAsync(null);
        Dispatch();

        // With no suggestion, the recommendation text must still be shown, and visible, in the
        // view.
        Assert.False(page.HasSuggestion);
        Assert.Contains(shell.Find<DnsView>().GetVisualDescendants().OfType<TextBlock>(),
            t => t.Text == page.RecommendationText && t.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task MigrationPage_ExportsTheProgramList()
    {
        // A unique name keeps parallel or repeated runs from clashing.
        var target = Path.Combine(Path.GetTempPath(), $"vallevan-liste-{Guid.NewGuid():N}.json");
        using var shell = new Shell(dialogs: new AnsweringDialogs(target));
        var page = Open<ProgramMigrationViewModel>(shell, m => m is ProgramMigrationModule);

        // The answering dialogs supply the target path that the save dialog would have returned.
        await page.ExportCommand.ExecuteAsync(null);

        Assert.True(File.Exists(target));
        Assert.True(page.HasExport);
        File.Delete(target);
    }

    [AvaloniaFact]
    public async Task InfoPages_OpenAndShowWhatLinuxGives()
    {
        using var shell = new Shell();
        var info = Open<SystemInfoViewModel>(shell, m => m is SystemInfoModule);
        // System info loads in the background after the page opens.
        await Until(() => !info.IsBusy);
        Assert.True(info.HasData);
        Assert.NotEmpty(info.LeftColumn);

        var phones = Open<PhonesViewModel>(shell, m => m is PhonesModule);
        Assert.NotNull(shell.Find<PhonesView>());
        // The test environment has no phone connected, so the page must show its no-phones state.
        Assert.True(phones.ShowNoPhones);
    }
}
