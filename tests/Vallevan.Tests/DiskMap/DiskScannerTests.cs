using Vallevan.Core.DiskMap;
using Xunit;

namespace Vallevan.Tests.DiskMap;

public sealed class DiskScannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("vallevan-dm-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Make(string relative, int bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public async Task Scan_sums_sizes_keeps_largest_files_and_lists_a_child_folder()
    {
        var big = Make("video/film.mkv", 5000);
        var mid = Make("video/deep/clip.mp4", 3000);
        Make("docs/a.txt", 100);
        Make("docs/b.txt", 50);
        Make("root.dat", 10);
        var reports = new List<DiskScanProgress>();
        var scanner = new DiskScanner(new DiskScanOptions { TopFileCount = 2, MaxParallelism = 3 });

        var result = await scanner.ScanAsync(_root + Path.DirectorySeparatorChar, new SyncProgress<DiskScanProgress>(reports.Add), default);

        Assert.Equal(_root, result.Root.FullPath);
        Assert.Equal((8160L, 5L, 3), (result.TotalBytes, result.TotalFiles, result.TotalFolders));
        Assert.Equal(["video", "docs"], result.Root.Children.Select(c => c.Name));
        Assert.Equal(8000, result.Root.Children[0].Bytes);
        Assert.Equal([big, mid], result.LargestFiles.Select(f => f.Path));
        // The final report carries the full totals and no current path.
        Assert.Equal(new DiskScanProgress(5, 8160, 4, null), reports[^1]);

        var docs = result.FindFolder(Path.Combine(_root, "docs"));
        Assert.Same(result.Root.Children[1], docs);
        var files = await scanner.ListFilesAsync(docs!.FullPath, 1, default);
        Assert.Equal(["a.txt"], files.Files.Select(f => f.Name));
        Assert.Equal((50L, 1, false), (files.OtherBytes, files.OtherCount, files.Unreadable));
    }

    [Fact]
    public async Task Removing_a_file_or_folder_updates_totals_and_the_largest_list()
    {
        var big = Make("video/film.mkv", 5000);
        Make("video/deep/clip.mp4", 3000);
        Make("docs/a.txt", 100);
        var result = await new DiskScanner().ScanAsync(_root, null, default);

        result.RemoveFile(big, 5000);
        Assert.Equal((3100L, 2L), (result.TotalBytes, result.TotalFiles));
        Assert.DoesNotContain(result.LargestFiles, f => f.Path == big);

        result.RemoveFolder(result.FindFolder(Path.Combine(_root, "video", "deep"))!);
        Assert.Equal((100L, 1L, 2), (result.TotalBytes, result.TotalFiles, result.TotalFolders));
        Assert.Equal(["docs", "video"], result.Root.Children.Select(c => c.Name));
        Assert.Single(result.LargestFiles);
    }

    [Fact]
    public async Task Excluded_folders_are_not_entered_and_a_missing_root_throws()
    {
        Make("keep/a.bin", 10);
        Make("skip/b.bin", 20);
        var scanner = new DiskScanner(new DiskScanOptions { ExcludedPaths = [Path.Combine(_root, "skip")] });

        var result = await scanner.ScanAsync(_root, null, default);

        Assert.Equal((10L, 1), (result.TotalBytes, result.TotalFolders));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => scanner.ScanAsync(Path.Combine(_root, "none"), null, default));
    }

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
