using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>Labels and protection for the services page.</summary>
public static class ServiceRules
{
    /// <summary>Services Vallevan never stops or disables: the same list game mode keeps its hands off.</summary>
    public static bool IsProtected(string name) => GameModeServiceRules.Protected.Contains(name);

    /// <summary>The registry's Start value (0–4); anything else is Unknown.</summary>
    public static ServiceStart StartFromRegistry(int? value)
        => value is >= 0 and <= 4 ? (ServiceStart)value.Value : ServiceStart.Unknown;

    public static string StartLabel(ServiceStart start, bool delayed) => start switch
    {
        ServiceStart.Automatic => delayed ? L.T("otomatik (gecikmeli)") : L.T("otomatik"),
        ServiceStart.Manual => L.T("elle"),
        ServiceStart.Disabled => L.T("devre dışı"),
        ServiceStart.Boot or ServiceStart.System => L.T("sistemle"),
        _ => L.T("bilinmiyor"),
    };

    public static string StateLabel(ServiceState state) => state switch
    {
        ServiceState.Running => L.T("çalışıyor"),
        ServiceState.Stopped => L.T("durdu"),
        ServiceState.Paused => L.T("duraklatıldı"),
        ServiceState.Pending => L.T("değişiyor"),
        _ => L.T("bilinmiyor"),
    };
}
