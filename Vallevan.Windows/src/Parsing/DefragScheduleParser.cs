/*
 * Reads the schtasks listing of the built-in defrag task into a DefragSchedule. Parse lets
 * SchtasksListParser.Parse supply status, interval, next run and raw schedule type, and returns
 * null when that yields no task. It then rescans the same text's fields for a task-state label,
 * which decides Enabled ahead of Status.
 */
using System.Globalization;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Read-side view of the built-in ScheduledDefrag task.
/// </summary>
/// <remarks>
/// Status and trigger reuse <see cref="SchtasksListParser"/>; the task-state
/// label and its disabled values are matched in English and Turkish.
/// </remarks>
public sealed record DefragSchedule(
    bool Enabled,
    string? Status,
    ScheduleInterval? Interval,
    DateTimeOffset? NextRun,
    string? ScheduleTypeRaw);

public static class DefragScheduleParser
{
    public const string TaskName = @"\Microsoft\Windows\Defrag\ScheduledDefrag";

    public static DefragSchedule? Parse(string text, CultureInfo? culture = null)
    {
        var task = SchtasksListParser.Parse(text, culture);
        if (task is null)
        {
            return null;
        }

        string? schedulingState = null;
        // The first field whose normalized label contains either needle wins, and the loop stops
        // there.
        foreach (var (label, value) in SchtasksListParser.ParseFields(text))
        {
            var normalized = SchtasksListParser.Normalize(label);
            if (normalized.Contains("taskstate", StringComparison.Ordinal) || normalized.Contains("grevdurum", StringComparison.Ordinal))
            {
                schedulingState = value;
                break;
            }
        }

        // Task state beats Status: a state of "Disabled" gives false even beside a "Ready" status.
        // With neither present, the task counts as enabled.
        var enabled = schedulingState is not null ? !IsDisabled(schedulingState) : task.Status is null || !IsDisabled(task.Status);
        return new DefragSchedule(enabled, task.Status, task.Interval, task.NextRun, task.ScheduleTypeRaw);
    }

    public static bool IsDisabled(string value)
    {
        // The match is on the normalized value's prefix, so trailing words after the keyword don't
        // change the result.
        var normalized = SchtasksListParser.Normalize(value);
        return normalized.StartsWith("disabled", StringComparison.Ordinal)
            || normalized.StartsWith("devred", StringComparison.Ordinal)
            || normalized.StartsWith("kapal", StringComparison.Ordinal);
    }
}
