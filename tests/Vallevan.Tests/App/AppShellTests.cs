/*
 * Drives the real App shell headlessly over a temporary home so that dashboard scans, settings,
 * fixes and undo, and update checks can be tested through pages and controls as a user reaches
 * them. Shell saves and points the home, XDG and Vallevan variables, writes any settings tweak,
 * fills the static AppServices, then builds MainViewModel and shows MainWindow. Its Dispose
 * restores the variables and deletes the home. AppShellTests also supplies Dispatch and Until, the
 * UI pumping helpers that DownloadHandOffTests reuses. AnsweringDialogs is a scripted
 * IDialogService that confirms every question and hands each picker one fixed path.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Vallevan.App.Services;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;
using Vallevan.Core.Journal;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Update;
using Vallevan.Hosting;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Vallevan.Tests.App.TestAppBuilder))]

namespace Vallevan.Tests.App;

/// <summary>
/// The assembly-level AvaloniaTestApplication attribute points here, so every AvaloniaFact in the
/// assembly runs this App on the headless platform with default options.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Vallevan.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The shell as Program and App build it — Linux platform from PlatformFactory, MainWindow and
/// MainViewModel — over a throwaway home (HOME and XDG point there, so trash and settings stay in
/// it; network targets are loopback). No licence, automation or design flag is set: the pages are
/// worked behind the licence gate, which only App.AttachLicense puts in front.
/// </summary>
internal sealed class Shell : IDisposable
{
    /// <summary>
    /// Created once per Shell. Every variable and AppPaths entry below is rooted in it, and Dispose
    /// deletes it recursively.
    /// </summary>
    public readonly string Home = Directory.CreateTempSubdirectory("vallevan-app-").FullName;
    public readonly AppPaths Paths;
    public readonly MainWindow Window = new();
    public readonly MainViewModel Vm;
    /// <summary>
    /// Holds each variable's value from before the Shell changed it, null when it was unset, so
    /// that Dispose can put it back.
    /// </summary>
    private readonly Dictionary<string, string?> _env = [];

    /// <param name="updateFeed">When given, the updater is UpdateFactory's, as App builds it, reading its feed through this handler.</param>
    public Shell(Action<VallevanSettings>? settings = null, IDialogService? dialogs = null, HttpMessageHandler? updateFeed = null)
    {
        foreach (var (name, value) in new[] { ("HOME", ""), ("XDG_DATA_HOME", ".local/share"), ("XDG_CONFIG_HOME", ".config"),
            ("XDG_CACHE_HOME", ".cache"), ("VALLEVAN_YEREL_HEDEF", null),
            ("VALLEVAN_NATIVEHOST", Path.Combine(AppContext.BaseDirectory, "vallevan-nativehost")) })
        {
            _env[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value is null ? "127.0.0.1:53" : Path.Combine(Home, value));
        }
        // The variables must be set before AppPaths, SettingsStore and PlatformFactory run, so
        // that all of them resolve under the throwaway home. Config goes to Home/.config/vallevan.
        Paths = new AppPaths(Home, Path.Combine(Home, ".config", "vallevan"));
        var store = new SettingsStore(Paths);
        // The caller edits a clone, which is then saved. The tweak is therefore on disk and in
        // store.Current before any service or page reads it.
        if (settings is not null) { var s = store.Current.Clone(); settings(s); store.Save(s); }
        // AppServices is static and shared with the App. It is filled first because the view
        // model's arguments are read back from it.
        Vallevan.App.AppServices.Initialize(PlatformFactory.Create(Paths, store), store, new CareHistoryStore(Paths), new ChangeJournal(Paths));
        Vm = new MainViewModel(Vallevan.App.AppServices.Platform, store, Vallevan.App.AppServices.History, Vallevan.App.AppServices.Engine,
            new ResultsStore(), dialogs ?? new DialogService(() => Window), new ThemeService(), updateFeed is null ? null
                : UpdateFactory.Create(Vallevan.App.AppServices.Platform, AppVersion.Of(typeof(Vallevan.App.App).Assembly), updateFeed));
        Window.DataContext = Vm;
        // Showing the window realises the visual tree that Find searches and lets the first page
        // bind.
        Window.Show();
    }

    /// <summary>
    /// First throws when nothing matches, so a wrong name fails the test. With no name, the first
    /// control of type T in tree order is returned.
    /// </summary>
    public T Find<T>(string? name = null) where T : Control =>
        Window.GetVisualDescendants().OfType<T>().First(c => name is null || c.Name == name);

    /// <summary>
    /// The window closes before the variables are restored and the home deleted. An IOException
    /// from the delete is swallowed so that cleanup cannot fail a test.
    /// </summary>
    public void Dispose()
    {
        Window.Close();
        foreach (var (name, value) in _env) Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}

public class AppShellTests
{
    [AvaloniaFact]
    public async Task Dashboard_Scan_ListsEachLinuxModulesResult()
    {
        // Five module ids are set. After the scan, every row must be done or failed, at least one
        // must be done, and the rendered ModuleRows must match the row count.
        using var shell = new Shell(s => s.QuickCareModules = ["junk", "privacy", "backup", "antitracking", "health"]);
        var dash = Assert.IsType<DashboardViewModel>(shell.Vm.CurrentPage);
        Assert.True(shell.Vm.DashboardItem.IsSelected);

        await dash.ScanCommand.ExecuteAsync(null);

        Assert.NotEmpty(dash.Rows);
        Assert.All(dash.Rows, r => Assert.True(r.IsDone || r.IsFailed, r.Name));
        Assert.Contains(dash.Rows, r => r.IsDone);
        Assert.Equal(dash.Rows.Count, shell.Find<ItemsControl>("ModuleRows").ItemCount);
        Assert.NotNull(dash.Score);
    }

    [AvaloniaFact]
    public void Settings_ChangeIsHeldBySettingsStore()
    {
        using var shell = new Shell();
        shell.Vm.NavigateCommand.Execute(shell.Vm.SettingsItem);
        // Navigation queues the view's construction, and running the jobs makes the CheckBox exist
        // before Find looks for it.
        Dispatch();
        var box = shell.Find<CheckBox>("ConfirmBox");
        Assert.True(box.IsChecked);

        box.IsChecked = false;

        // A new SettingsStore reads from disk, so this shows that unticking the box saved
        // ConfirmBeforeFix at once, with no save step.
        Assert.False(new SettingsStore(shell.Paths).Current.ConfirmBeforeFix);

        // A kept cookie site is listed by the code-built row, whose remove button reaches the page's command.
        var vm = Assert.IsType<SettingsViewModel>(shell.Vm.CurrentPage);
        vm.NewCookieDomain = "ornek.com";
        vm.AddCommand.Execute(null);
        Dispatch();
        Assert.Equal("ornek.com", Assert.Single(new SettingsStore(shell.Paths).Current.CookieKeepList).Domain);
        // With exactly one kept domain, the list renders exactly one button, so Single also checks
        // the row count.
        var remove = shell.Find<ItemsControl>("KeepList").GetVisualDescendants().OfType<Button>().Single();
        remove.Command!.Execute(remove.CommandParameter);
        Assert.Empty(new SettingsStore(shell.Paths).Current.CookieKeepList);
    }

    [AvaloniaFact]
    public async Task Changes_ListsAFixAndUndoesIt()
    {
        // A 1 MB threshold makes the 2 MiB file below a large-file finding. Turning confirmation
        // off lets FixCommand proceed without a dialog.
        using var shell = new Shell(s => { s.LargeFileThresholdMb = 1; s.ConfirmBeforeFix = false; });
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(shell.Home, "Belgeler")).FullName, "buyuk.bin");
        File.WriteAllBytes(file, new byte[2 * 1024 * 1024]);
        var page = Assert.IsType<ModuleViewModel>(shell.Vm.NavigateToModule("largefiles"));
        await page.ScanCommand.ExecuteAsync(null);
        var finding = page.Groups.SelectMany(g => g.Findings).Single(f => f.Path == file);
        finding.IsSelected = true;
        await page.FixCommand.ExecuteAsync(null);
        Assert.False(File.Exists(file));

        shell.Vm.NavigateCommand.Execute(shell.Vm.ChangesItem);
        var changes = Assert.IsType<ChangesViewModel>(shell.Vm.CurrentPage);
        // Awaiting LoadAsync ensures Days holds the journal entry the fix just wrote.
        await changes.LoadAsync();
        var row = changes.Days.SelectMany(d => d.Rows).Single(r => r.Entry.ModuleId == "largefiles");
        Assert.True(row.CanUndo);
        // Undo must bring the deleted file back and leave the row marked as undone.
        await row.UndoCommand.ExecuteAsync(null);

        Assert.True(File.Exists(file));
        Assert.Contains(changes.Days.SelectMany(d => d.Rows), r => r.Entry.ModuleId == "largefiles" && r.IsUndone);
    }

    [AvaloniaFact]
    public async Task UpdateBanner_ShowsTheNewerReleaseACheckFinds()
    {
        using var shell = new Shell(updateFeed: new NewerReleaseFeed());
        var banner = shell.Find<Border>("UpdateBanner");
        Assert.False(banner.IsVisible);

        // The check button is found by its bound command rather than by a name.
        var check = shell.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == shell.Vm.Updates.CheckCommand);
        check.Command!.Execute(null);
        // Execute does not await the check, so Until pumps the dispatcher until the banner turns
        // visible.
        await Until(() => banner.IsVisible);

        // Only effectively visible text counts. The feed's "- " body line is expected to show as a
        // "• " bullet next to the 9.0.0 version.
        var shown = banner.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains(shown, t => t!.Contains("9.0.0"));
        Assert.Contains("• Güncelleme bandı", shown);
    }

    /// <summary>A feed holding 9.0.0 (the App is older) with its .deb; nothing leaves the process.</summary>
    private sealed class NewerReleaseFeed : HttpMessageHandler
    {
        /// <summary>
        /// Every request, whatever its URL, gets the same one-release JSON list with status 200.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""
                [ { "tag_name": "v9.0.0", "body": "- Güncelleme bandı",
                    "assets": [ { "name": "vallevan_9.0.0_amd64.deb", "browser_download_url": "p/vallevan_9.0.0_amd64.deb", "size": 9 } ] } ]
                """) });
    }

    /// <summary>
    /// Runs the jobs queued on the UI dispatcher, synchronously and on the calling thread.
    /// </summary>
    internal static void Dispatch() => Avalonia.Threading.Dispatcher.UIThread.RunJobs();

    /// <summary>Pumps the UI queue until the condition holds (pages load without being awaited).</summary>
    internal static async Task Until(Func<bool> done, int seconds = 60)
    {
        // With the default 60 seconds, the loop checks, pumps and sleeps 20 ms, roughly 3000
        // rounds at most. The final assert fails the test if the deadline came first.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Dispatch(); await Task.Delay(20); }
        Assert.True(done());
    }
}

/// <summary>OS dialogs answered by the test: every confirmation yes, pickers return the given path.</summary>
internal sealed class AnsweringDialogs(string? path = null) : IDialogService
{
    /// <summary>
    /// Every confirmation returns true, and messages and copies complete at once. All three pickers
    /// return the constructor's path, which is null when none was given.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string? okText = null, bool destructive = false) => Task.FromResult(true);
    public Task ShowMessageAsync(string title, string message, bool isError = false) => Task.CompletedTask;
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(path);
    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName, string fileTypeName, string extension) => Task.FromResult(path);
    public Task<string?> PickOpenFileAsync(string title, string fileTypeName, string extension) => Task.FromResult(path);
    public Task<bool> CopyTextAsync(string text) => Task.FromResult(true);
}
