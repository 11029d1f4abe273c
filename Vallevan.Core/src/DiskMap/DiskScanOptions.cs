namespace Vallevan.Core.DiskMap;

/// <summary>Settings of one <see cref="DiskScanner"/>; the OS-specific helpers come from the host (DiskMapFactory).</summary>
public sealed class DiskScanOptions
{
    /// <summary>How many of the largest files the scan keeps.</summary>
    public int TopFileCount { get; init; } = 100;

    /// <summary>File-system id of a path (null: unknown); a child on another id is not entered.</summary>
    public Func<string, long?>? FileSystemIdOf { get; init; }

    /// <summary>Opens a per-folder stat reader (hard links, inode); null falls back to the entry's own length.</summary>
    public Func<string, IDirectoryStatReader?>? OpenStatReader { get; init; }

    /// <summary>Folders that are not entered.</summary>
    public IReadOnlyList<string> ExcludedPaths { get; init; } = [];

    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    public int MaxParallelism { get; init; } = Environment.ProcessorCount;

    /// <summary>Cap on the unreadable-folder and skipped-mount samples kept.</summary>
    public int MaxSamples { get; init; } = 50;
}
