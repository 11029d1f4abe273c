/*
 * Two values that tell a scan apart from a fix in care history.
 */
namespace Vallevan.Core.Settings;

public enum CareHistoryKind
{
    Scan,
    Fix
}
