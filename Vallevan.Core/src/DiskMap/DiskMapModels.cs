namespace Vallevan.Core.DiskMap;

public enum FileKind
{
    Other,
    Video,
    Image,
    Audio,
    Archive,
    DiskImage,
    Document,
    Code,
    Program,
}

public interface IDirectoryStatReader : IDisposable
{
    /// <summary>
    /// Takes the name as a span, so a caller can look up a directory entry without building a
    /// string first.
    /// </summary>
    bool TryStat(ReadOnlySpan<char> name, out DiskFileStat stat);
}

public interface IDiskMapScanner
{
    /// <summary>Walks the tree and reports progress.</summary>
    Task<DiskMapResult> ScanAsync(string root, IProgress<DiskScanProgress>? progress, CancellationToken ct);

    /// <summary>Biggest files of one folder, top <paramref name="max"/> only.</summary>
    Task<DiskMapFolderFiles> ListFilesAsync(string folder, int max, CancellationToken ct);
}
