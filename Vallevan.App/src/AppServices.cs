using Vallevan.App.Design;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.App;

/// <summary>
/// Uygulamanın ortak hizmetlerine tek erişim noktası (servis konumlayıcı).
/// Çalışma anında <see cref="Initialize"/> ile kurulur; tasarım
/// sırasında yerleşik sahte platform kullanılır.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Every accessor calls EnsureInitialized first, so reading any service before Initialize
    /// silently installs the design platform instead of failing.
    /// </summary>
    private static IPlatform? _platform;
    private static ISettingsProvider? _settings;
    private static CareHistoryStore? _history;
    private static ChangeJournal? _journal;
    private static CareEngine? _engine;
    private static readonly object Gate = new();

    /// <summary>Platform soyutlaması; kurulum yapılmadıysa tasarım platformu döner.</summary>
    public static IPlatform Platform { get { EnsureInitialized(); return _platform!; } }

    /// <summary>Ayarlar sağlayıcısı (kurulum yapılmadıysa in-memory tasarım sağlayıcısı).</summary>
    public static ISettingsProvider Settings { get { EnsureInitialized(); return _settings!; } }

    /// <summary>Bakım geçmişi deposu (kurulum yapılmadıysa yalıtılmış tasarım deposu).</summary>
    public static CareHistoryStore History { get { EnsureInitialized(); return _history!; } }

    /// <summary>Paylaşımlı değişim günlüğü; verilmediyse null.</summary>
    public static ChangeJournal? Journal { get { EnsureInitialized(); return _journal; } }

    /// <summary>Bakım iş akışı motoru (tek platform + geçmiş örneğiyle kurulu).</summary>
    public static CareEngine Engine { get { EnsureInitialized(); return _engine!; } }

    /// <summary>Çalışan kabuk tasarım platformudur (önizleme/headless).</summary>
    public static bool IsDesign { get { EnsureInitialized(); return _platform is DesignPlatform; } }

    /// <summary>Çalışma anı platformu ve hizmetleriyle konumlayıcıyı kurar.</summary>
    public static void Initialize(
        IPlatform platform, ISettingsProvider settings, CareHistoryStore history, ChangeJournal? journal = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(history);
        // All five fields are swapped under one lock so the engine is always built from the same
        // platform, history and journal that are published.
        lock (Gate)
        {
            _platform = platform;
            _settings = settings;
            _history = history;
            _journal = journal;
            // The engine is rebuilt on every Initialize; an engine obtained earlier keeps the old
            // platform and history.
            _engine = new CareEngine(platform, history, journal);
        }
    }

    /// <summary>
    /// Settings are shared between the design platform and the locator, so changes made through
    /// either are visible to both.
    /// </summary>
    internal static void UseDesignPlatform()
    {
        var settings = new InMemorySettings();
        var history = DesignPlatform.CreateSeededHistory();
        Initialize(new DesignPlatform(settings), settings, history, DesignPlatform.CreateSeededJournal());
    }

    private static void EnsureInitialized()
    {
        // Fast path without locking; the check is repeated inside the lock so two first readers
        // cannot both install the design platform.
        if (_platform is not null)
        {
            return;
        }

        lock (Gate)
        {
            if (_platform is null)
            {
                UseDesignPlatform();
            }
        }
    }
}
