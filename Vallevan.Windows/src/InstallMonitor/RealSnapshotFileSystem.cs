using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>Gerçek Windows için dosya sistemi listeleyici.
///
/// Alt dizinlere inmez; sembolik bağlantılar/birleşim noktaları işaretlenir ama
/// TAKİP EDİLMEZ — hedefleri sonsuz bir döngü olabilir veya listelenen ağacın
/// DIŞINDA bir ağacı çoğaltabilir.</summary>
public sealed class RealSnapshotFileSystem : ISnapshotFileSystem
{
    /// <summary>
    /// AttributesToSkip is set to None because the default skips hidden and system entries, and a
    /// snapshot must include them. IgnoreInaccessible skips entries that cannot be opened instead
    /// of throwing.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
    };

    /// <inheritdoc />
    public IEnumerable<FsListing> List(string directory)
    {
        List<FsListing> listings = [];
        try
        {
            var info = new DirectoryInfo(directory);
            // A missing directory gives an empty list, not an exception.
            if (!info.Exists) return listings;

            // Enumeration is lazy, so errors can surface partway through the loop; the outer catch
            // still returns the entries gathered before that point.
            foreach (FileSystemInfo entry in info.EnumerateFileSystemInfos("*", Options))
            {
                try
                {
                    // Reading attributes can throw for an entry that vanished or is locked; the
                    // inner catch drops only that entry.
                    var attributes = entry.Attributes;
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;
                    var isReparsePoint = (attributes & FileAttributes.ReparsePoint) != 0;
                    // Directories get a length of 0, since only FileInfo carries a size.
                    listings.Add(new FsListing(
                        entry.FullName,
                        isDirectory,
                        isReparsePoint,
                        entry is FileInfo f ? f.Length : 0L,
                        entry.LastWriteTimeUtc));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Tek bir girdinin özelliklerini/boyutunu okumak — başkaca
                    // bir giriş başarılı olmaya devam etsin.
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Dizinin kendisi listelenemedi — o ana kadar toplananlar döner.
        }
        return listings;
    }
}
