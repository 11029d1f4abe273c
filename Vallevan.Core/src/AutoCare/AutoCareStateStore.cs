using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.AutoCare;

public sealed class AutoCareStateStore
{
    public const string FileName = "otonom.json";

    private readonly string _file;
    private readonly string _lockFile;
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

    public AutoCareStateStore(AppPaths paths)
        : this(Path.Combine(paths.ConfigDir, FileName)) { }

    public AutoCareStateStore(string file)
    {
        _file     = file;
        _lockFile = file + ".kilit";
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented          = true,
        ReadCommentHandling    = JsonCommentHandling.Skip,
        AllowTrailingCommas    = true,
        Converters             = { new JsonStringEnumConverter() },
    };

    public string FilePath => _file;

    public AutoCareState Load() => Load(tolerateReadErrors: true);

    private AutoCareState Load(bool tolerateReadErrors)
    {
        try
        {
            if (!File.Exists(_file))
                return new AutoCareState();

            // Readers take no lock; sharing ReadWrite and Delete lets a concurrent Update replace
            // the file mid-read.
            using var fs = new FileStream(_file, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(fs);
            var text = reader.ReadToEnd();

            return JsonSerializer.Deserialize<AutoCareState>(text, JsonOptions)
                ?? new AutoCareState();
        }
        catch (Exception ex) when (ex is JsonException
                                   || (tolerateReadErrors && ex is IOException or UnauthorizedAccessException))
        {
            return new AutoCareState();
        }
    }

    /// <summary>
    /// Durumu kilit altında oku-değiştir-yaz; yazım geçici dosya üzerinden yapılır.
    /// </summary>
    public AutoCareState Update(Action<AutoCareState> change)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);

        // Only one process can hold the lock file because it is opened with FileShare.None, so the
        // read, change and write below cannot interleave with another Update.
        using var _ = AcquireLock();
        // A corrupt file loads as a fresh state, so this write replaces it with defaults plus the
        // change; read and access errors propagate and leave the file untouched.
        var state = Load(tolerateReadErrors: false);
        change(state);

        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
        for (int i = 0; ; i++)
        {
            // Retries up to 20 times, 50 ms apart, while a reader holds the file; the 21st
            // IOException propagates and leaves the .tmp file behind.
            try       { File.Move(tmp, _file, overwrite: true); return state; }
            catch (IOException) when (i < 20) { Thread.Sleep(50); }
        }
    }

    private FileStream AcquireLock()
    {
        // After 10 s the IOException is no longer caught and reaches the caller of Update.
        var deadline = DateTime.UtcNow + LockTimeout;
        while (true)
        {
            try
            {
                // The lock file itself is kept; the lock ends when the stream is disposed, so no
                // stale lock remains after a normal exit.
                return new FileStream(_lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }
    }
}
