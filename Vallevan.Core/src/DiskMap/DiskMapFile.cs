namespace Vallevan.Core.DiskMap;

/// <summary>Taranan tek bir dosya.</summary>
public sealed record DiskMapFile(string Path, long Bytes, DateTime LastWriteUtc, int LinkCount = 1)
{
    public string Name => DiskPath.DisplayName(Path);

    /// <summary>
    /// Aynı disk dosyasına birden fazla ad bağlıysa silince <b>hiçbir</b> alan
    /// boşalmayabilir.
    /// </summary>
    public bool IsHardLinked => LinkCount > 1;
}
