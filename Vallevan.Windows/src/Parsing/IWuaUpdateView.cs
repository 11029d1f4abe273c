namespace Vallevan.Windows.Parsing;

// The part of a Windows Update entry the drivers module reads, behind an
// interface so the rules over it can be tested without constructing a COM
// object to do it.
public interface IWuaUpdateView
{
    /// <summary>
    /// Identifies the update for install and hide calls.
    /// </summary>
    string UpdateId  { get; }

    string Title { get; }

    // The driver's own fields, which are what every rule in this module reads.
    string? DriverClass { get; }
    string? DriverManufacturer { get; }
    string? DriverModel { get; }
    string? DriverProvider { get; }

    string? DriverHardwareId { get; }

    // A missing date is unknown.
    DateOnly? DriverVerDate { get; }
    /// <summary>
    /// In bytes.
    /// </summary>
    long MaxDownloadSize { get; }

    bool BrowseOnly { get; }
    bool IsDownloaded { get; }
    bool EulaAccepted { get; }
    bool CanRequestUserInput { get; }

    /// <summary>
    /// Raw numbers passed through from Windows Update, not mapped here.
    /// </summary>
    int RebootBehavior { get; }
    int DeviceProblemNumber { get; }
}
