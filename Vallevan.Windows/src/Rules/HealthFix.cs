/*
 * Health fixes that can be offered; None is the zero default.
 */
namespace Vallevan.Windows.Rules;

public enum HealthFix
{
    None,
    EnableTrim,
    ComponentCleanup,
    HibernateOff,
    OptimizeVolume,
    EnableDefragSchedule,
}
