/*
 * Three kinds of health fix: automatic, confirmed first, or manual.
 */
namespace Vallevan.Core.Engine;

public enum HealthFixKind
{
    Automatic,
    NeedsConfirmation,
    Manual,
}
