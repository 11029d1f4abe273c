/*
 * A service's current run state; Unknown is the zero default.
 */
namespace Vallevan.Windows.Rules;

public enum ServiceState
{
    Unknown,
    Running,
    Stopped,
    Paused,
    Pending,
}
