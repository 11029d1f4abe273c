/*
 * Immutable record of one driver backup's directory, optional creation time, driver count and size
 * in bytes.
 */
namespace Vallevan.Windows.Rules;

public sealed record DriverBackup(
    string Directory,
    DateTimeOffset? CreatedAt,
    int DriverCount,
    long Bytes);
