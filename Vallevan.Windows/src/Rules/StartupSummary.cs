using Vallevan.Core.Localization;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Rules;

/// <summary>The summary row at the top of the startup page.</summary>
public static class StartupSummary
{
    public static string Group => L.T("Özet");

    public static (string Summary, string Detail) Compose(IReadOnlyList<StartupEntry> entries, int logonTasks)
    {
        int enabled = entries.Count(e => e.Enabled);
        return (L.T($"Açılışta {enabled} program başlıyor"),
            L.T($"{entries.Count} başlangıç girdisi: {enabled} etkin, {entries.Count - enabled} devre dışı; " +
                $"oturum açılışında çalışan {logonTasks} zamanlanmış görev."));
    }
}
