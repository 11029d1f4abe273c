using System.Text.Json;
using Vallevan.Core.Platform;

namespace Vallevan.Core.GameMode;

/// <summary>
/// The game-mode state file in the config folder. Each save goes through a temporary file and
/// keeps the previous copy as a backup, which a load falls back to when the main file is unreadable.
/// </summary>
public sealed class GameModeStore
{
    /// <summary>A state older than this no longer pauses autonomous care (a leftover from a crash).</summary>
    public static readonly TimeSpan MaxAutoCarePause = TimeSpan.FromHours(12);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public GameModeStore(AppPaths paths) => FilePath = Path.Combine(paths.ConfigDir, "oyun-modu.json");

    public string FilePath { get; }
    private string BackupPath => FilePath + ".yedek";

    /// <summary>The saved state; a missing or unreadable file gives an off state with default options.</summary>
    public GameModeState Load() => Read(FilePath) ?? Read(BackupPath) ?? new GameModeState();

    /// <summary>Writes the state; returns the error text, or null when it was saved.</summary>
    public string? Save(GameModeState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, BackupPath);
            else File.Move(temp, FilePath);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>Whether autonomous care should wait: the mode is on and its session is recent.</summary>
    public bool PausesAutoCare(DateTimeOffset now)
    {
        var state = Load();
        return state.IsOn && state.Since is { } since && now - since < MaxAutoCarePause;
    }

    private static GameModeState? Read(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<GameModeState>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
