/*
 * Whether a runtime is present, missing or outdated; Present is zero.
 */
namespace Vallevan.Windows.Rules;

public enum RuntimeStatus
{
    Present,
    Missing,
    Outdated,
}
