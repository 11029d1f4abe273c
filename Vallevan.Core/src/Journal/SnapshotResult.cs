/*
 * Outcome of one restore-point attempt, pairing a status with a message; the three factories each
 * fix the status so callers pass only the text.
 */
namespace Vallevan.Core.Journal;

public sealed record SnapshotResult(SnapshotStatus Status, string Message)
{
    public static SnapshotResult Created(string message) =>
        new(Core.Journal.SnapshotStatus.Created, message);

    public static SnapshotResult Failed(string message) =>
        new(Core.Journal.SnapshotStatus.Failed, message);

    public static SnapshotResult Skipped(string message) =>
        new(Core.Journal.SnapshotStatus.Skipped, message);
}
