/*
 * Tests FileShredder, which turns requested paths into a plan of targets and refused paths, then
 * overwrites and deletes each file over a number of passes while reporting progress. A guard that
 * refuses some paths is consulted during planning and during folder sweeps. The tests check
 * on-disk content after each pass, how folders with guarded entries and symbolic links are
 * handled, how plans fold and refuse paths, and that cancellation deletes nothing. The last theory
 * checks the command-line parser.
 */
using System.Diagnostics;
using Vallevan.Core.Shredding;
using Xunit;

namespace Vallevan.Tests.Shredding;

public sealed class FileShredderTests : IDisposable
{
    /// <summary>
    /// Every file and folder these tests create lives under this per-test temporary root, which
    /// Dispose removes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vallevan-shred-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Refuses any path whose name contains "korunan".</summary>
    private sealed class Guard : IShredGuard
    {
        /// <summary>
        /// Matches against the full path and returns a reason string to refuse, or null to allow.
        /// Planning and sweeps both ask it, so a guarded file inside a listed folder is still kept.
        /// </summary>
        public string? Refuse(string fullPath, bool isDirectory) => fullPath.Contains("korunan") ? "korunuyor" : null;
    }

    /// <summary>
    /// Runs the callback on the reporting thread as Report is called. Progress&lt;T&gt; would post
    /// it to a context or the thread pool, and the file could change before the test reads it.
    /// </summary>
    private sealed class SyncProgress(Action<ShredProgress> report) : IProgress<ShredProgress>
    {
        public void Report(ShredProgress value) => report(value);
    }

    /// <summary>
    /// Creates any missing parent folders, writes the text and returns the full path, so nested
    /// test trees need one call per file.
    /// </summary>
    private string Make(string relative, string content)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task A_file_is_overwritten_on_disk_before_it_is_deleted()
    {
        // 4096 ASCII characters, written by File.WriteAllText as UTF-8 without a byte order mark,
        // give a file of exactly 4096 bytes.
        var secret = Make("gizli.txt", new string('S', 4096));
        var shredder = new FileShredder(new Guard());
        // The shredder holds the file exclusively, so the content is read from outside the process
        // (cat takes no lock) at each progress step, i.e. right after a block was written.
        var seen = new List<byte[]>();
        var progress = new SyncProgress(p =>
        {
            // The snapshot is taken only on Linux and only while a file still exists at the
            // reported path; a report after the rename or deletion is skipped.
            if (!OperatingSystem.IsLinux() || !File.Exists(p.Path)) return;
            using var cat = Process.Start(new ProcessStartInfo("cat", [p.Path]) { RedirectStandardOutput = true })!;
            using var bytes = new MemoryStream();
            cat.StandardOutput.BaseStream.CopyTo(bytes);
            seen.Add(bytes.ToArray());
        });

        // With ShredOptions(3) there are three overwrite passes, and the test expects exactly one
        // progress snapshot per pass.
        var report = await shredder.ShredAsync(shredder.Plan([secret]), new ShredOptions(3), progress, default);

        Assert.False(File.Exists(secret));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root)); // renamed copy gone too
        Assert.True(report.Success);
        // BytesOverwritten counts every pass: 3 × 4096 = 12288.
        Assert.Equal((1, 3 * 4096L, 3), (report.ShreddedFiles, report.BytesOverwritten, report.Passes));
        Assert.Equal(ShredItemStatus.Shredded, Assert.Single(report.Items).Status);
        if (OperatingSystem.IsLinux())
        {
            Assert.Equal(3, seen.Count);
            Assert.All(seen, b => Assert.Equal(4096, b.Length));
            Assert.All(seen[0], b => Assert.Equal(0x00, b));      // pass 1: zeros
            Assert.All(seen[1], b => Assert.Equal(0xFF, b));      // pass 2: ones
            // A zero or ones pass has a single distinct byte value, so more than 100 distinct
            // values among 4096 bytes marks the random pass.
            Assert.True(seen[2].Distinct().Count() > 100);        // pass 3: random
        }
    }

    [Fact]
    public async Task A_folder_is_emptied_but_guarded_entries_and_link_targets_stay()
    {
        var outside = Make("disarida.txt", "bize ait degil");
        var folder = Path.Combine(_root, "klasor");
        Make("klasor/a.bin", "aaaa");
        Make("klasor/alt/.gizli", "b");
        var kept = Make("klasor/alt/korunan.txt", "kalsin");
        // The link inside the folder points at a file outside it; that file must survive, so the
        // sweep removes the link without following it.
        File.CreateSymbolicLink(Path.Combine(folder, "bag"), outside);
        var shredder = new FileShredder(new Guard());

        var report = await shredder.ShredAsync(shredder.Plan([folder]), new ShredOptions(1), null, default);

        // Only the guarded file is left. a.bin, the dot file and the link are gone, while both
        // folders stay because they still hold it.
        Assert.Equal(["klasor/alt/korunan.txt"], Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/')));
        Assert.Equal("kalsin", File.ReadAllText(kept));
        Assert.Equal("bize ait degil", File.ReadAllText(outside));
        Assert.False(report.Success);
        // ShreddedFiles is 3: a.bin, .gizli and the link entry. The folder item is Failed and no
        // folder is counted because neither could be removed.
        Assert.Equal((ShredItemStatus.Failed, 3, 0), (Assert.Single(report.Items).Status, report.ShreddedFiles, report.ShreddedFolders));
        var problem = Assert.Single(report.Problems);
        // The problem names the guarded file itself, with status Refused, rather than the folder
        // that was listed.
        Assert.Equal((kept, ShredItemStatus.Refused), (problem.Path, problem.Status));
    }

    [Fact]
    public void Plan_refuses_missing_and_guarded_paths_and_folds_paths_inside_a_listed_folder()
    {
        var folder = Path.Combine(_root, "klasor");
        var inner = Make("klasor/a.bin", "12345");
        Make("klasor/b.bin", "67");
        var guarded = Make("korunan.txt", "x");

        // The inputs are a file inside a listed folder, that folder with a trailing separator, a
        // guarded file, a missing path and a blank entry.
        var plan = new FileShredder(new Guard()).Plan([inner, folder + Path.DirectorySeparatorChar, guarded, Path.Combine(_root, "yok"), "  "]);

        var target = Assert.Single(plan.Targets);
        // The inner file is folded into its folder and the trailing separator is dropped from the
        // target path. The totals are 2 files and 5 + 2 = 7 bytes.
        Assert.Equal((folder, true, 2, 7L), (target.Path, target.IsDirectory, target.Files, target.Bytes));
        Assert.Equal((2, 7L), (plan.FileCount, plan.TotalBytes));
        // Refused keeps input order: guarded first, then missing. The blank entry shows up neither
        // here nor among the targets.
        Assert.Equal([guarded, Path.Combine(_root, "yok")], plan.Refused.Select(r => r.Path));
    }

    [Fact]
    public async Task A_cancelled_run_skips_everything_and_deletes_nothing()
    {
        var file = Make("a.txt", "icerik");
        var shredder = new FileShredder(new Guard());
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the run starts, so no file is touched; the item is
        // reported as Skipped and its content is unchanged.
        cts.Cancel();

        var report = await shredder.ShredAsync(shredder.Plan([file]), new ShredOptions(1), null, cts.Token);

        Assert.True(report.Cancelled);
        Assert.False(report.Success);
        Assert.Equal(ShredItemStatus.Skipped, Assert.Single(report.Problems).Status);
        Assert.Equal("icerik", File.ReadAllText(file));
    }

    /// <summary>
    /// The first case is valid: one path, --evet sets Apply and --gecis 3 sets Passes. The others
    /// are a pass count of 2, an unknown option and no path. Errors are compared with StartsWith,
    /// so a message only has to begin with the given text.
    /// </summary>
    [Theory]
    [InlineData(new[] { "a.txt", "--evet", "--gecis", "3" }, null)]
    [InlineData(new[] { "a.txt", "--gecis", "2" }, "--gecis 1 ya da 3 olmalı.")]
    [InlineData(new[] { "a.txt", "--hizli" }, "Bilinmeyen seçenek: --hizli")]
    [InlineData(new[] { "--evet" }, "Parçalanacak")]
    public void Command_line_takes_paths_confirmation_and_pass_count(string[] args, string? error)
    {
        var (options, message) = ShredText.Parse(args);

        if (error is null)
        {
            Assert.Equal(["a.txt"], options!.Paths);
            Assert.Equal((true, 3), (options.Apply, options.Passes));
        }
        else Assert.StartsWith(error, message);
    }
}
