namespace Vallevan.Core.DiskMap;

/// <summary>
/// The largest files of one folder; the files not listed are summed in <paramref name="OtherBytes"/>
/// and <paramref name="OtherCount"/>. <paramref name="Unreadable"/>: some entries could not be read.
/// </summary>
public sealed record DiskMapFolderFiles(IReadOnlyList<DiskMapFile> Files, long OtherBytes, int OtherCount, bool Unreadable)
{
    public static DiskMapFolderFiles Empty { get; } = new([], 0, 0, false);
}
