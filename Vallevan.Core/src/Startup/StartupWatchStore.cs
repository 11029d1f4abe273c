using System.Text.Json;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Startup;

/// <summary>The startup watch's state file in the config folder.</summary>
public sealed class StartupWatchStore
{
    public StartupWatchStore(AppPaths paths) => FilePath = Path.Combine(paths.ConfigDir, "baslangic-izleme.json");

    public string FilePath { get; }

    /// <summary>The saved state; a missing or unreadable file gives one with no baseline.</summary>
    public StartupWatchState Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<StartupWatchState>(File.ReadAllText(FilePath)) ?? StartupWatchState.Empty
                : StartupWatchState.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return StartupWatchState.Empty;
        }
    }

    /// <summary>Writes the state through a temporary file; throws on I/O errors.</summary>
    public void Save(StartupWatchState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, FilePath, overwrite: true);
    }
}
