/*
 * Loads the user's VallevanSettings from a JSON file into Current once, when the store is
 * constructed. Save writes the new object through a temporary file, swaps it in and then raises
 * Changed. A missing or unreadable file falls back to defaults. Write errors in Save are not
 * caught, so they reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Settings;

/// <summary>
/// Kullanıcı ayarları: JSON dosyasında tutulur.
/// Geçersiz JSON olursa sessizce varsayılanlara döner (uygulama açılamaz hale gelemez).
/// </summary>
public sealed class SettingsStore : ISettingsProvider
{
    /// <summary>
    /// Comments and trailing commas are tolerated, so a hand-edited settings file still loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly AppPaths _paths;
    private readonly object _lock = new();

    public SettingsStore(AppPaths paths)
    {
        _paths = paths;
        Current = Load();
    }

    public VallevanSettings Current { get; private set; }

    public event EventHandler? Changed;

    private VallevanSettings Load()
    {
        try
        {
            if (File.Exists(_paths.SettingsFile))
            {
                var json = File.ReadAllText(_paths.SettingsFile);
                return JsonSerializer.Deserialize<VallevanSettings>(json, JsonOptions) ?? new VallevanSettings();
            }
        }
        catch
        {
            // Bozuk ayar dosyası: varsayılana dönüş, çökme yok.
        }
        return new VallevanSettings();
    }

    public void Save(VallevanSettings settings)
    {
        settings.PruneExpiredAcknowledgements(DateTimeOffset.Now);
        lock (_lock)
        {
            Directory.CreateDirectory(_paths.ConfigDir);
            // Writing to a side file and then moving it over the real one means an interrupted
            // write damages only the .tmp file and leaves the previous settings in place.
            var tmp = _paths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tmp, _paths.SettingsFile, overwrite: true);
            Current = settings;
        }
        // Raised after the lock is released and after Current is replaced, so handlers reading
        // Current see the saved values.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
