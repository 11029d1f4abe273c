namespace Vallevan.Windows.Rules;

/// <summary>An app Vallevan removed, kept so it can be reinstalled from the Store.</summary>
public sealed record RemovedApp(string Name, string DisplayName, string PackageFamilyName, DateTimeOffset RemovedAt)
{
    public string StoreLink => PreinstalledAppCatalog.StoreLink(PackageFamilyName);
}
