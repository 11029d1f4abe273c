using System.ComponentModel;
using System.Diagnostics;
using Vallevan.Core.BrowserIntegration;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.BrowserIntegration;

/// <summary>
/// Finds installed browsers (by their executable on PATH) and opens their
/// extensions page, detached so the hand-off outlives Vallevan — the browser is
/// not a child of the process.
/// </summary>
public sealed class LinuxBrowserPages : IBrowserPageOpener
{
    /// <summary>
    /// Order matters: FindBrowsers reports browsers in this order, and within one entry the
    /// executable names are tried left to right.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, BrowserFamily Family, string[] Executables, string ExtensionsUrl)> Known =
    [
        ("Google Chrome", BrowserFamily.Chromium, ["google-chrome", "google-chrome-stable"], "chrome://extensions"),
        ("Chromium", BrowserFamily.Chromium, ["chromium", "chromium-browser"], "chrome://extensions"),
        ("Brave", BrowserFamily.Chromium, ["brave-browser", "brave"], "brave://extensions"),
        ("Microsoft Edge", BrowserFamily.Chromium, ["microsoft-edge", "microsoft-edge-stable"], "edge://extensions"),
        ("Vivaldi", BrowserFamily.Chromium, ["vivaldi", "vivaldi-stable"], "vivaldi://extensions"),
        ("Opera", BrowserFamily.Chromium, ["opera"], "opera://extensions"),
        ("Firefox", BrowserFamily.Firefox, ["firefox"], FirefoxDebuggingUrl),
    ];

    /// <summary>
    /// Firefox has no extensions page for loading an unpacked extension, so its entry opens the
    /// temporary add-on screen instead.
    /// </summary>
    public const string FirefoxDebuggingUrl = "about:debugging#/runtime/this-firefox";

    /// <summary>
    /// Run by <c>/bin/sh -c</c> with the browser executable as <c>$0</c> and
    /// the page to open as <c>$1</c>. The browser is started in the background
    /// with its standard streams on <c>/dev/null</c>, so the shell returns at
    /// once and nothing waits on the browser afterwards.
    /// </summary>
    public const string DetachScript = "\"$0\" \"$1\" </dev/null >/dev/null 2>&1 &";

    private readonly Func<string, string?> findInPath;

    public LinuxBrowserPages(Func<string, string?>? findInPath = null)
    {
        this.findInPath = findInPath ?? CommandRunner.FindInPath;
    }

    public IReadOnlyList<InstalledBrowser> FindBrowsers()
    {
        List<InstalledBrowser> found = [];
        foreach ((string name, BrowserFamily family, string[] executables, string extensionsUrl) in Known) {
            // Keeps the first name found on PATH, so a browser installed under two names is listed
            // once.
            string? find = executables.FirstOrDefault(e => findInPath(e) is not null);
            if (find is not null)
                found.Add(new(name, family, find, extensionsUrl));
        }
        return found;
    }

    /// <summary>
    /// Returns null on success, otherwise a localized message for the user; start failures are
    /// caught here rather than thrown.
    /// </summary>
    public string? Open(InstalledBrowser browser)
    {
        try {
            using Process? started = Process.Start(new ProcessStartInfo("/bin/sh") {
                ArgumentList = { "-c", DetachScript, browser.Executable, browser.ExtensionsUrl },
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (started is null)
                return L.T($"{browser.Name} açılamadı.", $"{browser.Name} could not be started.");

            // The screen itself explains the install; the browser has nothing
            // to show on stdin or stdout, and a pipe nobody reads is a pipe
            // that stalls.
            started.StandardInput.Close();
            // The shell exits as soon as it backgrounds the browser; the five-second wait only
            // reaps it and is not checked.
            started.WaitForExit(TimeSpan.FromSeconds(5));
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return L.T($"{browser.Name} açılamadı: {ex.Message}", $"{browser.Name} could not be started: {ex.Message}");
        }
    }
}
