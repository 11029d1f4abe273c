using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// <see cref="InstallLogStore"/>, kurulum izlerini bir klasöre json dosyaları olarak yazar ve geri okur.
/// </summary>
public sealed class InstallLogStore : IInstallLogSource
{
    /// <summary>
    /// Enums are stored as strings and null members are left out of the written JSON.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>İzlerin tutulduğu klasörün adı.</summary>
    public const string DirectoryName = "kurulum-izleri";

    public InstallLogStore(string directory) => Directory = directory;
    public InstallLogStore(AppPaths paths) : this(System.IO.Path.Combine(paths.ConfigDir, DirectoryName)) { }

    public string Directory { get; }

    /// <summary>Bir izi kaydeder.</summary>
    public void Save(InstallLog log)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var file = FileOf(log);
        // Writing to a temporary file and then moving it over the target means a reader never sees
        // a half-written JSON file.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(log, Json));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>Kaydedilmiř tüm izleri, en yenisi önce, döndürür. Bozuk dosyalarę atlar.</summary>
    public IReadOnlyList<InstallLog> LoadAll()
    {
        var list = new List<InstallLog>();
        if (!System.IO.Directory.Exists(Directory)) return list;

        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            try
            {
                var log = JsonSerializer.Deserialize<InstallLog>(File.ReadAllText(file), Json);
                // A record without an Id is skipped, because FileOf could not name its file to
                // save or delete it later.
                if (log is not null && log.Id.Length > 0) list.Add(log);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        }

        // Newest first by FinishedAt, so FindFor returns the most recent log that covers the
        // program.
        return list.OrderByDescending(l => l.FinishedAt).ToList();
    }

    /// <summary>Verilen program için kayętlý en yeni izi döndürür; yoksa <c>null</c>.</summary>
    public InstallLog? FindFor(InstalledProgram program) =>
        LoadAll().FirstOrDefault(l => l.Covers(program));

    /// <summary>
    /// "İzi sil" denince, o izdeki o programęn satęrę silinir. Programlarę tükenince dosyanęn kendisi gider.
    /// </summary>
    public void Forget(InstallLog log, InstalledProgram program)
    {
        var remaining = log.Programs
            .Where(p => !p.Id.Equals(program.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();

        try
        {
            // When the last program is removed, the file itself is deleted rather than kept with
            // an empty Programs list.
            if (remaining.Count == 0) File.Delete(FileOf(log));
            else Save(log with { Programs = remaining });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Bir kurulum için kimlik: tarih + kurulum dosyasının adı.
    /// </summary>
    public static string NewId(DateTimeOffset at, string installer)
    {
        // Characters outside ASCII letters, digits, '-', '.' and '_' become '-', which keeps the
        // Id usable as a file name.
        var stem = new string(System.IO.Path.GetFileNameWithoutExtension(WinPath.FileName(installer))
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '-')
            .ToArray()).Trim('-', '.');
        // The stem is capped at 40 characters to keep file names short.
        if (stem.Length > 40) stem = stem[..40];

        // Example: 14:05:09 local time on a given day with "My App 2.exe" gives
        // "yyyyMMdd-140509-My-App-2"; an empty stem falls back to "kurulum".
        return $"{at.ToLocalTime():yyyyMMdd-HHmmss}-{(stem.Length == 0 ? "kurulum" : stem)}";
    }

    public string FileOf(InstallLog log) => Path.Combine(Directory, log.Id + ".json");
}
