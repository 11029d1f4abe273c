/*
 * Holds a discovered gateway's descriptive fields and control endpoint, and derives a display
 * label from them.
 */
namespace Vallevan.Core.Network;

public sealed record UpnpGateway(
    string? FriendlyName,
    string? Manufacturer,
    string? ModelName,
    Uri ControlUrl,
    string ServiceType)
{
    public string? DisplayName
    {
        get
        {
            var name = !string.IsNullOrWhiteSpace(ModelName) ? ModelName : FriendlyName;
            if (string.IsNullOrWhiteSpace(name))
                return string.IsNullOrWhiteSpace(Manufacturer) ? null : Manufacturer;
            // With model R1 and manufacturer Mk the label is "R1 (Mk)", while model "MK R1" is
            // kept unchanged because the match ignores case; a blank name falls back to the
            // manufacturer or null.
            return string.IsNullOrWhiteSpace(Manufacturer) || name.Contains(Manufacturer, StringComparison.OrdinalIgnoreCase)
                ? name
                : $"{name} ({Manufacturer})";
        }
    }
}
