/*
 * Walks a directory tree in parallel and builds a node tree holding each directory's file byte and
 * file counts, plus a merged list of the largest files. It does not enter reparse points, and when
 * a file-system id function is supplied it does not cross into other file systems. ScanAsync seeds
 * a shared ScanRun with the root and starts workers that read directories from an unbounded
 * channel. Each processed directory enqueues its subdirectories, and a pending-work counter closes
 * the channel at zero so every worker ends. ListFiles reuses DirectoryReader for one folder
 * without hard-link deduplication.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Enumeration;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Vallevan.Core.Localization;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Core.DiskMap;

/// <summary>
/// Klasör ağacını, sembolik bağlantıları takip etmeden ve ayrı dosya sistemlerine geçmeden
/// paralel olarak gezer; her dizinin dosya toplamını ve en büyük dosyaları toplar.
/// </summary>
public sealed class DiskScanner : IDiskMapScanner
{
    public DiskScanner(DiskScanOptions? options = null) => Options = options ?? new();

    public DiskScanOptions Options { get; }

    public async Task<DiskMapResult> ScanAsync(
        string root, IProgress<DiskScanProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The root goes through the same DiskPath.TrimEnd as the excluded paths in ScanRun, so
        // child paths joined from it can match exclusion entries exactly.
        var full = DiskPath.TrimEnd(Path.GetFullPath(root));
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException(T($"Klasör bulunamadı: {full}"));

        long started = Stopwatch.GetTimestamp();
        var run = new ScanRun(Options, full, progress, ct);
        var rootNode = DiskMapNode.CreateRoot(full);
        // The root must be enqueued before any worker starts: it raises the pending counter to 1,
        // and the channel only completes when that counter returns to zero, so workers on an empty
        // queue would otherwise wait forever.
        run.Enqueue(rootNode, full);

        // A zero or negative MaxParallelism still yields one worker, e.g. 0 becomes 1.
        int n = Math.Max(1, Options.MaxParallelism);
        var workers = new Task<TopFiles>[n];
        for (int i = 0; i < n; i++) workers[i] = Task.Run(run.WorkAsync, ct);
        var parts = await Task.WhenAll(workers).ConfigureAwait(false);

        ct.ThrowIfCancellationRequested();
        // Sends a last report with the complete totals, bypassing the interval check, and with no
        // current path because the scan has finished.
        run.ReportNow(path: null);
        return new DiskMapResult(
            rootNode,
            TopFiles.Merge(parts, Options.TopFileCount),
            run.UnreadableSamples,
            run.SkippedMounts,
            Stopwatch.GetElapsedTime(started));
    }

    /// <summary>
    /// Runs the synchronous ListFiles on the thread pool, using the stat reader factory from
    /// Options.
    /// </summary>
    public Task<DiskMapFolderFiles> ListFilesAsync(
        string folder, int max, CancellationToken ct) =>
        Task.Run(() => ListFiles(folder, max, ct, Options.OpenStatReader), ct);

    /// <summary>
    /// Tek bir dizinin en büyük dosyaları; listelenmeyenlerin toplam boyutu ve sayısı ayrıca verilir.
    /// </summary>
    public static DiskMapFolderFiles ListFiles(
        string folder, int max,
        CancellationToken ct = default, Func<string, IDirectoryStatReader?>? openStatReader = null)
    {
        ct.ThrowIfCancellationRequested();
        // A negative max is clamped to 0; a zero-capacity TopFiles accepts nothing, so every file
        // is reported as unlisted.
        var top = new TopFiles(Math.Max(0, max));
        // The stat reader is disposed after the enumerator because of the reverse order of the
        // using declarations.
        using var statReader = openStatReader?.Invoke(folder);
        // A null hard-link set means every link to the same data is counted at full size here,
        // unlike in a scan.
        using var reader = new DirectoryReader(folder, top, statReader, null);
        while (reader.MoveNext()) ct.ThrowIfCancellationRequested();

        // Files are consumed inside ShouldIncludeEntry and only subdirectory names are yielded, so
        // the loop above checks cancellation between subdirectories, not between files.
        var kept = top.ToSortedList();
        // Example: reader.Bytes is 1000 and the kept files total 700, giving 300 unlisted bytes;
        // with 10 files and 3 kept, 7 are unlisted. Math.Max keeps both values from going
        // negative.
        long keptBytes = kept.Sum(f => f.Bytes);
        return new DiskMapFolderFiles(kept,
            Math.Max(0, reader.Bytes - keptBytes),
            Math.Max(0, reader.Files - kept.Count),
            Unreadable: reader.Errors > 0);
    }

    // Sembolik bağlantı ve junction'lar (reparse point) atlanır: tarayıcı sarmal dolaşmaz.
    private static readonly EnumerationOptions Enumeration = new()
    {
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>Bir taramanın çalışma durumu.</summary>
    private sealed class ScanRun
    {
        private readonly DiskScanOptions _options;
        private readonly IProgress<DiskScanProgress>? _progress;
        private readonly CancellationToken _ct;
        private readonly HashSet<string> _excluded;
        private readonly long? _rootFileSystem;
        private readonly long _intervalMs;

        private readonly Channel<(DiskMapNode node, string path)> _queue =
            Channel.CreateUnbounded<(DiskMapNode, string)>();
        /// <summary>
        /// Number of directories enqueued but not yet processed; it reaching zero is the only
        /// signal that the scan is finished.
        /// </summary>
        private int _outstanding;

        /// <summary>
        /// Running totals for progress reports, updated with Interlocked by all workers;
        /// _lastReport holds the tick of the last report.
        /// </summary>
        private long _files, _bytes, _folders, _lastReport;

        private readonly System.Threading.Lock _samplesGate = new();
        private readonly List<string> _unreadable = [];
        private readonly List<string> _skippedMounts = [];

        /// <summary>Hard link'lerle paylaşılan verinin tarama boyunca yalnız bir kez sayılması için.</summary>
        private readonly ConcurrentDictionary<(long Device, long Inode), byte> _hardLinks = new();

        public ScanRun(DiskScanOptions options, string root,
            IProgress<DiskScanProgress>? progress, CancellationToken ct)
        {
            _options = options;
            _progress = progress;
            _ct = ct;
            var comparer = DiskPath.Comparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            _excluded = new HashSet<string>(
                options.ExcludedPaths.Select(DiskPath.TrimEnd), comparer);
            // Null when no FileSystemIdOf is set or it returns null, which turns off the mount
            // check in Process.
            _rootFileSystem = options.FileSystemIdOf?.Invoke(root);
            _intervalMs = (long)options.ProgressInterval.TotalMilliseconds;
            // Set one interval in the past so the first processed directory can report at once.
            _lastReport = Environment.TickCount64 - _intervalMs;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers never see the lists while workers are
        /// still adding to them.
        /// </summary>
        public IReadOnlyList<string> UnreadableSamples { get { lock (_samplesGate) return [.. _unreadable]; } }
        public IReadOnlyList<string> SkippedMounts { get { lock (_samplesGate) return [.. _skippedMounts]; } }

        public void Enqueue(DiskMapNode node, string path)
        {
            // The counter is raised before the write, and Process enqueues children before its own
            // decrement, so the count cannot touch zero while work remains.
            Interlocked.Increment(ref _outstanding);
            _queue.Writer.TryWrite((node, path));
        }

        public async Task<TopFiles> WorkAsync()
        {
            var top = new TopFiles(_options.TopFileCount);
            // The enumeration ends once the channel is completed and drained; cancellation makes
            // it throw instead.
            await foreach (var (node, path) in _queue.Reader.ReadAllAsync(_ct).ConfigureAwait(false))
            {
                // The decrement is in finally, so a cancellation thrown by Process still counts
                // the item as done.
                try { Process(node, path, top); }
                finally
                {
                    // Bekleyen iş kalmadığında kuyruk kapanır ve tüm çalışanlar çıkar.
                    if (Interlocked.Decrement(ref _outstanding) == 0) _queue.Writer.TryComplete();
                }
            }
            return top;
        }

        private void Process(DiskMapNode node, string path, TopFiles top)
        {
            _ct.ThrowIfCancellationRequested();

            var subdirs = new List<string>();
            long bytes = 0;
            int files = 0;
            bool error = false;
            IDirectoryStatReader? statReader = null;
            try
            {
                // Opened per directory and disposed in finally, also when the DirectoryReader
                // constructor throws.
                statReader = _options.OpenStatReader?.Invoke(path);
                using var reader = new DirectoryReader(path, top, statReader, _hardLinks);
                while (reader.MoveNext()) subdirs.Add(reader.Current!);
                bytes = reader.Bytes;
                files = reader.Files;
                error = reader.Errors > 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Dizin okunamadı: okunamayan olarak işaretlenir.
                error = true;
            }
            finally
            {
                statReader?.Dispose();
            }

            // Totals are added even on error; whatever was read before the failure stays, and 0 is
            // added if the constructor failed.
            node.AddFiles(bytes, files);
            if (error)
            {
                node.MarkUnreadable();
                AddSample(_unreadable, path);
            }

            foreach (var name in subdirs)
            {
                var child = DiskPath.Join(path, name);
                // An excluded directory is neither enqueued nor added to the tree, so its whole
                // subtree is left out of all totals.
                if (_excluded.Contains(child)) continue;
                // A child is skipped only when both ids are known and differ; a null id for the
                // child lets it through.
                if (_rootFileSystem is { } fs && _options.FileSystemIdOf?.Invoke(child) is { } fs2 && fs2 != fs)
                {
                    AddSample(_skippedMounts, child);
                    continue;
                }
                // Whichever worker takes it from the queue processes the child.
                Enqueue(node.AddFolder(name), child);
            }

            Interlocked.Add(ref _files, files);
            Interlocked.Add(ref _bytes, bytes);
            Interlocked.Increment(ref _folders);
            MaybeReport(path);
        }

        private void AddSample(List<string> list, string path)
        {
            // Only the first MaxSamples paths are kept; later ones are dropped without notice.
            lock (_samplesGate) if (list.Count < _options.MaxSamples) list.Add(path);
        }

        private void MaybeReport(string path)
        {
            if (_progress is null) return;
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastReport);
            // Example: with a 250 ms interval, last at 1000 and now at 1300, the check passes.
            if (now - last < _intervalMs) return;
            // Only the thread whose compare-exchange succeeds reports; the others skip this
            // interval.
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last) return;
            ReportNow(path);
        }

        public void ReportNow(string? path) => _progress?.Report(new DiskScanProgress(
            Interlocked.Read(ref _files), Interlocked.Read(ref _bytes),
            Interlocked.Read(ref _folders), path));
    }

    /// <summary>Bir dizini okur: dosyaların boyutunu toplar, büyük dosyaları adaylara ekler
    /// ve yalnız alt dizin adlarını döndürür.</summary>
    private sealed class DirectoryReader : FileSystemEnumerator<string>
    {
        private readonly TopFiles _top;
        private readonly IDirectoryStatReader? _stat;
        private readonly ConcurrentDictionary<(long Device, long Inode), byte>? _hardLinks;

        public DirectoryReader(string directory, TopFiles top, IDirectoryStatReader? stat,
            ConcurrentDictionary<(long Device, long Inode), byte>? hardLinks)
            : base(directory, Enumeration)
        {
            _top = top;
            _stat = stat;
            _hardLinks = hardLinks;
        }

        public long Bytes { get; private set; }
        public int Files { get; private set; }
        public int Errors { get; private set; }

        /// <summary>
        /// Files are counted here and rejected; only directories return true, so TransformEntry
        /// yields just their names.
        /// </summary>
        protected override bool ShouldIncludeEntry(ref FileSystemEntry entry)
        {
            if (entry.IsDirectory) return true;
            try
            {
                long length;
                DateTime lastWriteUtc;
                int linkCount = 1;
                // Without a stat reader, or when its lookup fails, the entry's own length and time
                // are used and the link count stays 1.
                if (_stat is not null && _stat.TryStat(entry.FileName, out var stat))
                {
                    length = stat.Length;
                    lastWriteUtc = stat.LastWriteUtc;
                    // Clamped so that a link count above int.MaxValue cannot overflow the cast.
                    linkCount = (int)Math.Min(stat.LinkCount, (uint)int.MaxValue);
                    // The first link seen for a (device, inode) pair adds its length; later links
                    // add 0 bytes but still count as files.
                    if (stat.LinkCount > 1 && _hardLinks is not null
                        && !_hardLinks.TryAdd((stat.Device, stat.Inode), 0))
                    {
                        length = 0; // veri bir kez sayıldı.
                    }
                }
                else
                {
                    length = entry.Length;
                    lastWriteUtc = entry.LastWriteTimeUtc.UtcDateTime;
                }
                Bytes += length;
                Files++;
                // Accepts is checked before ToFullPath so a full path is built only for real
                // candidates; empty files never become candidates.
                if (length > 0 && _top.Accepts(length))
                    _top.Add(new DiskMapFile(entry.ToFullPath(), length, lastWriteUtc, linkCount));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure on a single file counts as an error and enumeration goes on.
                Errors++;
            }
            return false;
        }

        protected override string? TransformEntry(ref FileSystemEntry entry) => entry.FileName.ToString();
        /// <summary>
        /// Enumeration errors are counted instead of thrown, and returning true keeps the
        /// enumeration going, so the directory ends up marked unreadable.
        /// </summary>
        protected override bool ContinueOnError(int errorCode) { Errors++; return true; }
    }
}
