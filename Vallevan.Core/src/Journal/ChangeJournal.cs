using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Journal;

/// <summary>
/// The log itself: one plain-text file in the profile directory (next to config.json), one
/// compact JSON object per line. Besides change entries the file holds undone marker lines
/// naming the change they undo. Malformed lines are skipped and the rest still answer.
/// </summary>
public sealed class ChangeJournal
{
    /// <summary>
    /// Renaming this breaks reading every existing log, because the files are found by name alone.
    /// </summary>
    public const string FileName = "degisiklikler.jsonl";

    /// <summary>
    /// The generation renamed aside when the live file crosses <see cref="DefaultMaxBytes"/>.
    /// Reads always see the aside generation first — it holds the older lines.
    /// </summary>
    public const string RotatedFileName = "degisiklikler.1.jsonl";
    /// <summary>
    /// 2 MiB, so the two files together hold at most about 4 MiB of history.
    /// </summary>
    public const long DefaultMaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// One lock per instance: two ChangeJournal objects on the same file are not serialized against
    /// each other.
    /// </summary>
    private readonly object _lock = new();

    public ChangeJournal(AppPaths paths, long maxBytes = DefaultMaxBytes)
        : this(Path.Combine(paths.ConfigDir, FileName), maxBytes) { }

    public ChangeJournal(string file, long maxBytes = DefaultMaxBytes)
    {
        FilePath = file;
        // Derived from the live name, e.g. "degisiklikler.jsonl" becomes "degisiklikler.1.jsonl",
        // which matches RotatedFileName for the default file.
        RotatedPath = Path.Combine(Path.GetDirectoryName(file) ?? ".",
            Path.GetFileNameWithoutExtension(file) + ".1" + Path.GetExtension(file));
        // Clamped to at least 1024 bytes so a tiny or zero bound cannot rotate on nearly every
        // write.
        MaxBytes = Math.Max(1024, maxBytes);
    }

    public string FilePath { get; }
    public string RotatedPath { get; }
    public long MaxBytes { get; }
    /// <summary>
    /// Holds the message of the most recent failed write; cleared by the next successful one.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>Raised after any append or mark-undone — the history screen reloads on it.</summary>
    public event EventHandler? Changed;

    /// <summary>A fresh id: the first twelve hex digits of a new GUID.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A single entry goes through the batch path so it shares the same write and event behaviour.
    /// </summary>
    public bool Append(JournalEntry entry) => AppendRange(new[] { entry });

    /// <summary>
    /// Appends several entries as one write — a batch (such as a security repair
    /// that fixed several settings) produces one log line per change, all encoded into
    /// a single buffer.
    /// </summary>
    public bool AppendRange(IReadOnlyList<JournalEntry> entries)
    {
        // An empty batch counts as success and raises no Changed event.
        if (entries.Count == 0) return true;
        var sb = new StringBuilder();
        foreach (var entry in entries)
            sb.Append(Serialize(entry)).Append('\n');
        // Changed fires only after a successful write, so listeners never reload for a line that
        // was not stored.
        var ok = Write(sb.ToString());
        if (ok) Changed?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    /// <summary>
    /// Records that a change has been undone, as a marker line naming the undone id. The
    /// original change line stays as it was (it describes what happened); parsing layers
    /// the markers on top.
    /// </summary>
    public bool MarkUndone(string id, DateTimeOffset at)
    {
        // Stored in UTC like entries so marker times compare the same across time zones.
        var marker = new UndoMarker(id, at.ToUniversalTime());
        var ok = Write(JsonSerializer.Serialize(marker, JournalJson.Options) + "\n");
        if (ok) Changed?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    /// <summary>All parsable entries, oldest first; the rotated generation precedes the live file.</summary>
    public IReadOnlyList<JournalEntry> ReadAll()
    {
        var lines = new List<string>();
        lock (_lock)
        {
            // Rotated file first, so entry order and first-marker-wins both follow write order.
            ReadLines(RotatedPath, lines);
            ReadLines(FilePath, lines);
        }
        // Parsing happens outside the lock; only the file reads need to be consistent with writes.
        return Parse(lines);
    }

    /// <summary>
    /// Filters in memory, so each call reads both files in full.
    /// </summary>
    public IReadOnlyList<JournalEntry> ReadSince(DateTimeOffset since) =>
        ReadAll().Where(e => e.At >= since).ToList();

    public JournalEntry? Latest() => ReadAll().LastOrDefault();

    /// <summary>
    /// Looks an entry up by its full id or — when the hint is at least four characters — an
    /// unambiguous prefix of it; an ambiguous prefix answers <c>null</c> rather than guess.
    /// </summary>
    public JournalEntry? Find(string idOrPrefix)
    {
        if (string.IsNullOrWhiteSpace(idOrPrefix)) return null;
        var all = ReadAll();
        var exact = all.FirstOrDefault(e => e.Id.Equals(idOrPrefix, StringComparison.OrdinalIgnoreCase));
        // Hints under four characters only match exactly, so a short prefix never selects an
        // entry.
        if (exact is not null || idOrPrefix.Length < 4) return exact;
        var matches = all.Where(e => e.Id.StartsWith(idOrPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Parses raw lines, skipping anything that is not a complete entry or a complete
    /// undone marker: blanks, torn writes, foreign text, missing required fields. Every
    /// entry that loads passed the <c>Id</c>/<c>ModuleId</c>/<c>Title</c> checks; marker
    /// lines fold their undone state into the entries they name.
    /// </summary>
    public static IReadOnlyList<JournalEntry> Parse(IEnumerable<string> lines)
    {
        var entries = new List<JournalEntry>();
        var undone = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Cheap pre-check: anything not starting with '{' cannot be an object and skips the
            // JSON parser.
            if (line.Length < 2 || line[0] != '{') continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                // A marker is recognized by a string "undone" property; such lines never become
                // entries even if other fields are present.
                if (doc.RootElement.TryGetProperty("undone", out var marker)
                    && marker.ValueKind == JsonValueKind.String)
                {
                    // A marker without a readable "at" is dropped; TryAdd keeps the earliest
                    // marker for an id when it is undone more than once.
                    if (doc.RootElement.TryGetProperty("at", out var atElement)
                        && atElement.TryGetDateTimeOffset(out var at))
                        undone.TryAdd(marker.GetString()!, at);
                    continue;
                }
                var entry = JsonSerializer.Deserialize<JournalEntry>(doc.RootElement, JournalJson.Options);
                // Entries without Id, ModuleId or Title are skipped, so callers can rely on those
                // being set.
                if (entry is null || string.IsNullOrEmpty(entry.Id)
                    || string.IsNullOrEmpty(entry.ModuleId) || entry.Title is null) continue;
                entries.Add(entry);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException
                                           or InvalidOperationException or FormatException)
            {
                // One torn or foreign line is not worth the whole log.
            }
        }
        // Markers apply after all lines are read, so a marker may precede its entry in the file;
        // markers naming unknown ids are ignored.
        return undone.Count == 0
            ? entries
            : entries.Select(e => undone.TryGetValue(e.Id, out var at) ? e with { UndoneAt = at } : e).ToList();
    }

    /// <summary>The compact one-line encoding of an entry — the wire format, kept deliberately stable.</summary>
    public static string Serialize(JournalEntry entry) =>
        JsonSerializer.Serialize(entry with { At = entry.At.ToUniversalTime() }, JournalJson.Options);

    /// <summary>
    /// One write under the lock. The whole text is encoded into one buffer and written in a
    /// single <c>Write</c>, so a killed process can tear at most the final line. The live file
    /// is checked for rotation before every write, so it stays bounded by
    /// <see cref="MaxBytes"/>; a file without a trailing newline (a torn line left by a killed
    /// writer) gets a separating newline first so the next line is still parsable. The file is
    /// opened shared (Read|Write|Delete).
    /// </summary>
    private bool Write(string text)
    {
        // Encoded before the lock so the rotation check uses the real byte count rather than the
        // character count.
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (_lock)
        {
            try
            {
                // Recreates the directory on every write in case the profile folder was removed
                // while running.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                // Rotation runs before the newline check so a fresh live file is not given a stray
                // leading newline.
                RotateIfNeeded(bytes.Length);
                if (EndsWithoutNewline(FilePath))
                    bytes = [(byte)'\n', .. bytes];
                using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                LastError = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Moves the live file aside when the pending write would cross the bound.</summary>
    private void RotateIfNeeded(int incoming)
    {
        var current = new FileInfo(FilePath);
        // An empty file never rotates, so a single write larger than MaxBytes still lands in the
        // live file.
        if (!current.Exists || current.Length == 0 || current.Length + incoming <= MaxBytes) return;
        // Overwrite discards the previous aside generation; only two generations ever exist.
        File.Move(FilePath, RotatedPath, overwrite: true);
    }

    /// <summary>True when the torn-line guard should start this write on a fresh line.</summary>
    private static bool EndsWithoutNewline(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // An empty file needs no separator; a missing one is reported as false by the catch
            // clauses below.
            if (stream.Length == 0) return false;
            stream.Seek(-1, SeekOrigin.End);
            return stream.ReadByte() != '\n';
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>Appends one file's lines, oldest first; missing files read as empty.</summary>
    private static void ReadLines(string path, List<string> into)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) is not null) into.Add(line);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The record an undo writes. Vallevan records undos as marker lines on the log — the
    /// entries themselves are never rewritten. This type is the marker's only shape.
    /// </summary>
    private sealed record UndoMarker(string Undone, DateTimeOffset At);
}
