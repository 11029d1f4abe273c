using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Windows;

/// <summary>
/// The Task Scheduler definitions behind Vallevan's automatic care, kept free of
/// any OS call so the exact XML that would be registered can be inspected and
/// unit tested anywhere. <see cref="WindowsAutoCareHost"/> is the only caller
/// and registers what these methods build.
/// </summary>
public static partial class AutoCareTaskDefinition
{
    /// <summary>
    /// Every element of the task document must sit in this namespace, or Task Scheduler rejects the
    /// import; E applies it to each name.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>The engine's headless run — the full portable care pipeline.</summary>
    public const string TaskName = @"Vallevan\Otonom";

    /// <summary>The tray's logon-time presence — nothing else.</summary>
    public const string BackgroundTaskName = @"Vallevan\ArkaPlan";

    /// <summary>
    /// Both flags are the command-line arguments put into the Exec action; BackgroundFlag is also
    /// what marks a legacy Run value as Vallevan's tray.
    /// </summary>
    public const string HeadlessFlag = "--otonom-bakim";
    public const string BackgroundFlag = "--arka-plan";

    /// <summary>
    /// Shorthand that qualifies the element name with the task namespace, so no element can be
    /// built without it.
    /// </summary>
    private static XElement E(string name, params object[] content) => new(Ns + name, content);

    /// <summary>
    /// The engine task: daily around noon, while the PC is idle, and 15 minutes
    /// after a logon — the machine is almost surely still idle then, and a PC
    /// that is switched on 2–3 hours once a day never crosses the daily trigger
    /// and the idle wait together. Daily staleness still rules: a successful run
    /// closes on every one of those firings, and a leftover from a run never
    /// completed gathers the task and folds it into the very next run.
    /// </summary>
    public static string TaskXml(string appPath, string userSid, DateTime start)
    {
        // Noon start boundary, today: the trigger only governs the 24-hour
        // schedule (the logon trigger carries its own delay).
        var boundary = new DateTime(start.Year, start.Month, start.Day, 12, 0, 0, DateTimeKind.Unspecified);
        // ExecutionTimeLimit PT2H lets the scheduler stop a stuck headless run after two hours;
        // priority 7 is below the tray's 5, where lower numbers mean higher priority.
        return Build(
            TaskName,
            L.T("Vallevan otonom bakım: güvenli temizlik, onarım ve güncellemeler (günde bir kez, bilgisayar boştayken). Ayrıntı: Vallevan › Pano."),
            userSid,
            E("Triggers",
                E("CalendarTrigger",
                    E("StartBoundary", boundary.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                    E("Enabled", "true"),
                    E("ScheduleByDay", E("DaysInterval", "1"))),
                E("IdleTrigger", E("Enabled", "true")),
                E("LogonTrigger",
                    E("Enabled", "true"),
                    E("UserId", userSid),
                    E("Delay", "PT15M"))),
            executionTimeLimit: "PT2H",
            priority: 7,
            appPath,
            HeadlessFlag);
    }

    /// <summary>
    /// The ArkaPlan task: nothing exists until someone logs on (the tray must
    /// be up to maintain that context), so a short fixed delay stands in for a
    /// staleness rule. The tray's own single-instance mutex and the IgnoreNew
    /// policy keep a future second trigger, re-firing, or stray command line
    /// from starting a second tray.
    /// </summary>
    public static string BackgroundTaskXml(string appPath, string userSid) => Build(
        BackgroundTaskName,
        L.T("Vallevan arka planda: oturum açılınca tepside başlar; otonom bakımın boşta, disk ve bellek ölçümleri. Kapatmak için: Vallevan › Ayarlar › Arka planda çalış."),
        userSid,
        E("Triggers", E("LogonTrigger",
            E("Enabled", "true"),
            E("UserId", userSid),
            E("Delay", "PT30S"))),
        executionTimeLimit: "PT0S",
        priority: 5,
        appPath,
        BackgroundFlag);

    /// <summary>
    /// Shared shape of both tasks: InteractiveToken with HighestAvailable runs in the user's
    /// session, elevated when the user can be, and IgnoreNew drops any firing while an instance is
    /// still running.
    /// </summary>
    private static string Build(
        string name, string description, string userSid,
        XElement triggers, string executionTimeLimit, int priority,
        string appPath, string arguments)
    {
        // The declared UTF-16 encoding must match the bytes written, both here and in the
        // temporary file the host writes with UnicodeEncoding.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-16", null),
            E("Task",
                new XAttribute("version", "1.2"),
                E("RegistrationInfo",
                    E("Author", "Vallevan"),
                    E("Description", description),
                    E("URI", $@"\{name}")),
                triggers,
                E("Principals",
                    E("Principal",
                        new XAttribute("id", "Author"),
                        E("UserId", userSid),
                        E("LogonType", "InteractiveToken"),
                        E("RunLevel", "HighestAvailable"))),
                E("Settings",
                    E("MultipleInstancesPolicy", "IgnoreNew"),
                    E("DisallowStartIfOnBatteries", "false"),
                    E("StopIfGoingOnBatteries", "false"),
                    E("AllowHardTerminate", "true"),
                    E("StartWhenAvailable", "true"),
                    E("RunOnlyIfNetworkAvailable", "false"),
                    E("IdleSettings", E("StopOnIdleEnd", "false"), E("RestartOnIdle", "false")),
                    E("AllowStartOnDemand", "true"),
                    E("Enabled", "true"),
                    E("Hidden", "false"),
                    E("RunOnlyIfIdle", "false"),
                    E("WakeToRun", "false"),
                    E("ExecutionTimeLimit", executionTimeLimit),
                    E("Priority", priority.ToString(CultureInfo.InvariantCulture))),
                E("Actions",
                    new XAttribute("Context", "Author"),
                    E("Exec",
                        E("Command", appPath),
                        E("Arguments", arguments),
                        E("WorkingDirectory", DirectoryOf(appPath))))));

        // Saved through a UTF-16 writer so the text matches its declaration.
        var sb = new StringBuilder();
        // A plain StringWriter would report its own encoding into the declaration; this writer
        // forces "utf-16".
        using (var writer = new Utf16StringWriter(sb))
        {
            doc.Save(writer);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns "" when the path has no separator or only a leading one, so WorkingDirectory is then
    /// left empty; "C:\Apps\vallevan.exe" gives "C:\Apps".
    /// </summary>
    private static string DirectoryOf(string path)
    {
        var i = path.LastIndexOfAny(['\\', '/']);
        return i <= 0 ? "" : path[..i];
    }

    /// <summary>
    /// Reads what <c>schtasks /query /xml</c> reports for the action path and
    /// the run level. Ok=false means the query failed or printed nothing.
    /// </summary>
    public static (bool Ok, bool Highest, string? Command) ParseQuery(CommandResult result)
    {
        // A missing task makes schtasks fail, so Ok=false doubles as "not registered".
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            return (false, false, null);
        }

        // Command text comes back XML-escaped (for example &amp;), so it is decoded before being
        // compared with a file path; a missing Command element yields null, not failure.
        string? command = CommandPattern().Match(result.StdOut) is { Success: true } m
            ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim())
            : null;
        // A plain text search is enough because Build always writes RunLevel as one element with
        // no inner whitespace.
        var highest = result.StdOut.Contains(
            "<RunLevel>HighestAvailable</RunLevel>", StringComparison.OrdinalIgnoreCase);
        return (true, highest, command);
    }

    [GeneratedRegex("<Command>([^<]+)</Command>", RegexOptions.IgnoreCase)]
    private static partial Regex CommandPattern();

    /// <summary>
    /// StringWriter reports UTF-16 by default; the override pins Encoding.Unicode so XDocument.Save
    /// writes a matching declaration.
    /// </summary>
    private sealed class Utf16StringWriter(StringBuilder sb) : StringWriter(sb)
    {
        public override Encoding Encoding => Encoding.Unicode;
    }
}
