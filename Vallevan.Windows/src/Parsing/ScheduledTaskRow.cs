/*
 * Holds one parsed row of scheduled-task CSV output and derives its short name, folder, logon
 * trigger and enabled state from the text columns by English and Turkish substring checks.
 */
namespace Vallevan.Windows.Parsing;

/// <summary>
/// schtasks /query /fo CSV çıktısının bir satırı.
/// </summary>
public sealed record ScheduledTaskRow(string TaskName, string Status, string TaskToRun,
    string ScheduleType, string State, string RunAsUser, string NextRunTime)
{
    public string ShortName
    {
        get
        {
            // Trailing backslashes are trimmed first, so "\Folder\Task\" yields "Task"; a name
            // with no backslash is returned whole.
            string name = TaskName.TrimEnd('\\');
            int idx = name.LastIndexOf('\\');
            return idx >= 0 ? name[(idx + 1)..] : name;
        }
    }

    public bool IsMicrosoftTask => TaskName.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);

    public bool IsLogonTriggered
    {
        get
        {
            string type = ScheduleType.ToLowerInvariant();
            return type.Contains("logon") || type.Contains("oturum aç");
        }
    }

    /// <summary>
    /// Any State without "disabled" or "devre" counts as enabled, including an empty one.
    /// </summary>
    public bool IsEnabled => !State.Contains("disabled", StringComparison.OrdinalIgnoreCase)
                          && !State.Contains("devre", StringComparison.OrdinalIgnoreCase);
}
