/*
 * States of tracking; Reverted, the first member, is the zero default.
 */
namespace Vallevan.Windows.Rules;

public enum TrackingState
{
    Reverted,
    On,
    OffByVallevan,
    Off,
}
