namespace Vallevan.Core.Scanning;

/// <summary>One file found during a scan. Immutable once produced.</summary>
/// <param name="Path">Full path.</param>
/// <param name="Length">Size in bytes at the moment of the scan.</param>
/// <param name="LastWriteUtc">Last write time, UTC.</param>
public readonly record struct FileEntry(string Path, long Length, DateTime LastWriteUtc)
{
    /// <summary>Age relative to now. Not captured in the record — it would be stale
    /// the instant the scan finished, and callers always want *now*.</summary>
    public TimeSpan Age => DateTime.UtcNow - LastWriteUtc;

    /// <summary>
    /// Derived from Path on each access rather than stored.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    public string Extension => System.IO.Path.GetExtension(Path);
}
