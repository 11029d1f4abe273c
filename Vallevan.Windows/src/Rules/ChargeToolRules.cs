/*
 * Plain data records; a ChargeTool counts as Installed once its init-only AppId is non-null.
 */
namespace Vallevan.Windows.Rules;

public sealed record StartApp(string Name, string AppId);

public sealed record ChargeTool(string Vendor, string AppName, string Where, string StoreQuery)
{
    public string? AppId { get; init; }

    /// <summary>
    /// Computed on each read, so a with-expression that sets AppId also changes Installed.
    /// </summary>
    public bool Installed => AppId is not null;
}
