using Vallevan.Core.Localization;

namespace Vallevan.Core.Startup;

/// <summary>Wording of the startup-watch alerts.</summary>
public static class StartupWatchRules
{
    public static string NotificationTitle => L.T("Başlangıca yeni bir program eklendi");

    public static string NotificationText(IReadOnlyList<StartupWatchPending> items) =>
        L.T($"Başlangıca {items.Count} yeni program eklendi");

    /// <summary>The entry's name, with its publisher when known.</summary>
    public static string Describe(StartupWatchPending item) =>
        string.IsNullOrWhiteSpace(item.Publisher) ? item.Name : $"{item.Name} ({item.Publisher})";
}
