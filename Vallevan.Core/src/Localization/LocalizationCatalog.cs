/*
 * Reads Turkish-to-English pairs from JSON resources embedded in loaded assemblies and answers
 * lookups by exact ordinal key. Both TryGet and Entries first call EnsureLoaded. On first use,
 * EnsureLoaded subscribes to assembly loads, queues every assembly already loaded and drains the
 * queue. A later load only queues the assembly and marks the catalog dirty, so the next lookup
 * drains again. Each drain builds a new dictionary and swaps it in whole, so readers outside the
 * lock never see a map that is half filled.
 */
using System.Reflection;
using System.Text.Json;

namespace Vallevan.Core.Localization;

/// <summary>
/// Türkçe → İngilizce çeviri kataloğu; yüklü derlemelere gömülü JSON kaynaklarından okunur.
/// </summary>
/// <remarks>
/// Yeni derlemeler yüklendikçe onların kaynakları da kataloğa eklenir.
/// </remarks>
public sealed class LocalizationCatalog
{
    /// <summary>
    /// Its prefix equals ResourcePrefix, so ReadResources with its default prefix sees the same
    /// resources.
    /// </summary>
    public static LocalizationCatalog English { get; } = new(prefix: "Vallevan.L10n.en.");

    /// <summary>Çeviri kaynaklarının ad öneki.</summary>
    public const string ResourcePrefix = "Vallevan.L10n.en.";

    readonly string _prefix;
    readonly object _gate = new();
    readonly HashSet<string> _loadedAssemblies = new(StringComparer.Ordinal);
    readonly Queue<Assembly> _pending = new();
    /// <summary>
    /// Set once the first drain finishes; together with _dirty it lets lookups skip the lock.
    /// </summary>
    volatile bool _hooked;
    /// <summary>
    /// Raised by the assembly-load handler and cleared after each drain.
    /// </summary>
    volatile bool _dirty;
    /// <summary>
    /// Read and written only under _gate; it makes the event subscription and the initial queueing
    /// happen once.
    /// </summary>
    bool _subscribed;
    /// <summary>
    /// Never changed after it is published; LoadPending swaps in a new map.
    /// </summary>
    volatile Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    LocalizationCatalog(string prefix) => _prefix = prefix;

    /// <summary>Türkçe metnin İngilizce karşılığı — yoksa metnin kendisi ve <c>false</c>.</summary>
    public bool TryGet(string turkish, out string translated)
    {
        // Runs before every lookup, so assemblies loaded since the last call are included.
        EnsureLoaded();
        if (_entries.TryGetValue(turkish, out var hit)) { translated = hit; return true; }
        translated = turkish;
        return false;
    }

    /// <summary>Kataloğun tüm çiftleri.</summary>
    public IReadOnlyDictionary<string, string> Entries
    {
        get { EnsureLoaded(); return _entries; }
    }

    /// <summary>
    /// Derlemedeki, öneki tutan çeviri kaynaklarını ad sırasıyla okur.
    /// </summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<KeyValuePair<string, string>> Entries)> ReadResources(
        Assembly assembly, string prefix = ResourcePrefix)
    {
        var result = new List<(string, IReadOnlyList<KeyValuePair<string, string>>)>();
        // Ordinal name order matters: LoadPending overwrites keys, so a key in "…en.b.json" beats
        // the same key in "…en.a.json".
        foreach (var name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            result.Add((name, Parse(stream)));
        }
        return result;
    }

    /// <summary>
    /// Bir katalog dosyasını okur: kökü nesne, her değeri metin olmalıdır; aksi hâlde <see cref="FormatException"/>.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Parse(Stream json)
    {
        // Comments and trailing commas are allowed, so hand-edited catalogs still parse.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("Çeviri kataloğu bir JSON nesnesi olmalı.");
        var result = new List<KeyValuePair<string, string>>();
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
                throw new FormatException("Çeviri kataloğunda değer metin olmalı: " + property.Name);
            result.Add(new(property.Name, property.Value.GetString()!));
        }
        return result;
    }

    /// <summary>İlk kullanımda yüklü derlemeleri kuyruğa alır, sonradan yüklenenleri izler ve bekleyenleri okur.</summary>
    void EnsureLoaded()
    {
        // The fast path takes no lock when nothing new has been queued since the last drain.
        if (_hooked && !_dirty) return;
        lock (_gate)
        {
            if (!_subscribed)
            {
                // The handler only queues the assembly; reading is deferred to the next lookup.
                AppDomain.CurrentDomain.AssemblyLoad += (_, e) => { lock (_gate) _pending.Enqueue(e.LoadedAssembly); _dirty = true; };
                // An assembly loaded between subscribing and this snapshot can be queued twice;
                // the name set in LoadPending skips the second copy.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) _pending.Enqueue(assembly);
                _subscribed = true;
            }
            LoadPending();
            _dirty = false;
            _hooked = true;
        }
    }

    // Bekleyen derlemelerden yalnız programın kendi derlemeleri, her biri bir kez okunur.
    void LoadPending()
    {
        if (_pending.Count == 0) return;
        Dictionary<string, string>? grown = null;
        while (_pending.Count > 0)
        {
            var assembly = _pending.Dequeue();
            if (assembly.IsDynamic) continue;
            var name = assembly.GetName().Name ?? "";
            // Add returns false for a name already read, so each assembly name contributes once.
            if (!IsVallevanAssembly(name) || !_loadedAssemblies.Add(name)) continue;

            foreach (var (_, entries) in ReadResources(assembly, _prefix))
            {
                // The copy is made only when the first resource appears, so a drain with nothing
                // to add leaves the map untouched.
                grown ??= new Dictionary<string, string>(_entries, StringComparer.Ordinal);
                foreach (var (turkish, translated) in entries) grown[turkish] = translated;
            }
        }
        if (grown != null) _entries = grown;
    }

    static bool IsVallevanAssembly(string name) =>
        name.StartsWith("Vallevan", StringComparison.OrdinalIgnoreCase) || name.StartsWith("vallevan", StringComparison.Ordinal);
}
