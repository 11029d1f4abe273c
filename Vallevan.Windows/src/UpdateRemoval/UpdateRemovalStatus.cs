/*
 * How removing an update ended; Removed is the zero default.
 */
namespace Vallevan.Windows.UpdateRemoval;

public enum UpdateRemovalStatus
{
    Removed,
    NotInstalled,
    Cancelled,
    Refused,
    Permanent,
}
