/*
 * Declares immutable records: one holds a release family's support end dates and flags, the other
 * identifies a release by family, series, display name and rolling flag.
 */
namespace Vallevan.Linux.Modules;

public sealed record ReleaseSupportInfo
{
    public required string Family { get; init; }
    public required string DisplayName { get; init; }
    public DateOnly? StandardEnd { get; init; }
    public DateOnly? ExtendedEnd { get; init; }
    public string? ExtendedName { get; init; }
    public bool ExtendedActive { get; init; }
    public bool Rolling { get; init; }
    public string Source { get; init; }
}

/// <summary>
/// As a positional record, two keys with equal field values compare equal and hash alike.
/// </summary>
public sealed record ReleaseKey(
    string Family,
    string Series,
    string DisplayName,
    bool Rolling);
