/*
 * Lists the two recurrence choices passed to the scheduler's install call.
 */
namespace Vallevan.Core.Platform;

public enum ScheduleInterval
{
    Daily,
    Weekly
}
