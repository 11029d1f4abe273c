using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Windows.Rules;

// =============================================================================
// Remembered driver-update outcomes
// =============================================================================
//
// DriverUpdateState is the remembered-results file. It records that a driver
// update installed and asked for a reboot (so a later reboot can be explained),
// that a driver update was rolled back, and that an install was rejected by the
// driver guard - keyed by the update's ID so a re-offered (or renamed) update
// is still the same item.
//
// All pure: WithInstalled/WithRolledBack/WithGuardFailure return a new state
// and Pruned drops stale/resolved entries.
//
// =============================================================================

/// <summary>
/// The remembered driver-update outcomes, persisted as `surucu-guncelleme.json`.
/// </summary>
public sealed record DriverUpdateState
{
    public const string FileName = "surucu-guncelleme.json";

    /// <summary>Re-offer suppression window for a guard rejection.</summary>
    public const int GuardFailureDays = 30;

    /// <summary>How long a remembered rollback can still decide a re-offer.</summary>
    public const int RolledBackDays = 365;

    public List<DriverGuardFailure> GuardFailures { get; init; } = [];

    public List<DriverRolledBack> RolledBack { get; init; } = [];

    /// <summary>
    /// Null means no reboot is pending; it is omitted from the file by WhenWritingNull.
    /// </summary>
    public DateTimeOffset? RebootPendingSince { get; init; }

    public List<string> RebootPendingTitles { get; init; } = [];

    /// <summary>The remembered guard failure for this update, if any.</summary>
    public DriverGuardFailure? GuardFailureFor(string updateId) =>
        GuardFailures.LastOrDefault(g => g.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Has a past install of this update been rolled back?</summary>
    public bool WasRolledBack(string updateId) =>
        RolledBack.Any(r => r.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Was a driver update installed that asked for a reboot, with no boot
    /// observed since?
    /// </summary>
    public bool RebootPending(DateTimeOffset bootTime) =>
        RebootPendingSince is { } since && bootTime < since;

    /// <summary>
    /// Replaces any earlier failure for the same ID (case-insensitive) and appends the new one
    /// last, so GuardFailureFor's LastOrDefault always sees the latest.
    /// </summary>
    public DriverUpdateState WithGuardFailure(DriverGuardFailure failure) => this with
    {
        GuardFailures = [.. GuardFailures.Where(g =>
            !g.UpdateId.Equals(failure.UpdateId, StringComparison.OrdinalIgnoreCase)), failure],
    };

    /// <summary>
    /// A successful install clears any guard failure for that ID, so a rejection never suppresses
    /// an update that later went in.
    /// </summary>
    public DriverUpdateState WithInstalled(
        string updateId, string title, bool rebootRequired, DateTimeOffset now) => this with
    {
        GuardFailures = [.. GuardFailures.Where(g =>
            !g.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase))],
        RebootPendingSince = rebootRequired ? RebootPendingSince ?? now : RebootPendingSince,
        RebootPendingTitles = !rebootRequired ? RebootPendingTitles
            : [.. RebootPendingTitles.Where(t => t != title), title],
    };

    public DriverUpdateState WithRolledBack(
        string updateId, string title, bool rebootRequired, DateTimeOffset now) => this with
    {
        RolledBack = [.. RolledBack.Where(r =>
            !r.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase)),
            new DriverRolledBack(updateId, title, now)],
        RebootPendingSince = rebootRequired ? RebootPendingSince ?? now : RebootPendingSince,
        RebootPendingTitles = !rebootRequired ? RebootPendingTitles
            : [.. RebootPendingTitles.Where(t => t != title), title],
    };

    /// <summary>Drop stale guard failures, old rollbacks, and a reboot that an observed boot has proven.</summary>
    public DriverUpdateState Pruned(DateTimeOffset now, DateTimeOffset bootTime) => this with
    {
        GuardFailures = [.. GuardFailures.Where(g => now - g.At < TimeSpan.FromDays(GuardFailureDays))],
        RolledBack = [.. RolledBack.Where(r => now - r.At < TimeSpan.FromDays(RolledBackDays))],
        RebootPendingSince = RebootPending(bootTime) ? RebootPendingSince : null,
        RebootPendingTitles = RebootPending(bootTime) ? RebootPendingTitles : [],
    };

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>A missing/corrupt file is "no remembered state", not an error.</summary>
    public static DriverUpdateState Deserialize(string json)
    {
        // An empty or whitespace file is treated as no remembered state rather than handed to the
        // parser, which would throw.
        if (string.IsNullOrWhiteSpace(json))
            return new DriverUpdateState();

        try
        {
            // The deserializer can leave list properties null or fill them with null entries when
            // the file says so, and the literal "null" yields no object at all; every path ends
            // with non-null lists so callers never check.
            var s = JsonSerializer.Deserialize<DriverUpdateState>(json, Json) ?? new DriverUpdateState();
            return s with
            {
                // Missing lists and null entries in the file are dropped.
                GuardFailures = s.GuardFailures?.Where(g => g is not null && !string.IsNullOrEmpty(g.UpdateId)).ToList() ?? [],
                RolledBack = s.RolledBack?.Where(r => r is not null && !string.IsNullOrEmpty(r.UpdateId)).ToList() ?? [],
                RebootPendingTitles = s.RebootPendingTitles?.Where(t => t is not null).ToList() ?? [],
            };
        }
        catch (JsonException)
        {
            // Only JsonException is absorbed; other exceptions still reach the caller.
            return new DriverUpdateState();
        }
    }

    // camelCase, indented, enums as strings.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// A driver update rejected by the driver guard.
/// </summary>
public sealed record DriverGuardFailure(string UpdateId, DriverGuardKind Kind, string Message, DateTimeOffset At);

/// <summary>A driver update that was rolled back.</summary>
public sealed record DriverRolledBack(string UpdateId, string Title, DateTimeOffset At);
