using Vallevan.Core.Engine;
using Vallevan.Core.Network;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Platform;
using Vallevan.Core.Privacy;

namespace Vallevan.Core.Settings;

/// <summary>
/// Settings are stored as JSON, so each property name is part of the file format; renaming one
/// silently resets it to its default on load.
/// </summary>
public sealed class VallevanSettings
{
    // --- Eşik parametreleri: kod içinde sihirli sayı yok, burada ---
    public int LargeFileThresholdMb { get; set; } = 100;
    public int DuplicateMinSizeKb { get; set; } = 1024;
    public int TempFileAgeDays { get; set; } = 7;
    public int JournalKeepDays { get; set; } = 14;
    public int OldDownloadDays { get; set; } = 30;

    /// <summary>Büyük dosya ve kopya taramasının kök klasörleri.</summary>
    public List<string> ScanRoots { get; set; } = new();

    /// <summary>
    /// Every property added here must also be copied in Clone, otherwise a cloned and saved copy
    /// loses it.
    /// </summary>
    public List<string> ExcludedPaths { get; set; } = new();

    // --- Görünüm ---
    public string Theme { get; set; } = "Sistem";
    public string Language { get; set; } = "sistem";
    public bool ConfirmBeforeFix { get; set; } = true;

    // --- Canlı izleme ---
    public bool LiveMonitor { get; set; } = true;

    /// <summary>Geliştirici önbellekleri varsayılan olarak seçili gelsin mi.</summary>
    public bool IncludeDeveloperCaches { get; set; } = true;

    /// <summary>DNS değiştirilmeden önceki bağlantı ayarları; geri almak için saklanır.</summary>
    public List<DnsConnectionSetting> DnsPrevious { get; set; } = new();

    /// <summary>“Hızlı bakım”ın tarayacağı modüller.</summary>
    public List<string> QuickCareModules { get; set; } = new();

    public bool NotifyAfterMaintenance { get; set; } = true;

    // --- Davranış ---
    public bool AutoCareEnabled { get; set; } = true;

    public bool AutoCareBackground { get; set; } = true;

    public bool AutoFixAfterScan { get; set; } = true;

    public bool SnapshotBeforeChange { get; set; } = true;
    public bool AutoUpdateCheck { get; set; } = true;
    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>Kullanıcının kabul edip listeden gizlediği uyarılar.</summary>
    public List<HealthAcknowledgement> HealthAcknowledgements { get; set; } = new();

    /// <summary>Vallevan'ın en son gördüğü Windows derlemesi.</summary>
    public string? LastOsBuild { get; set; }

    /// <summary>Gizlilik sayfasındaki, silinmeyecek çerezlerin tutulduğu liste.</summary>
    public List<CookieKeepEntry> CookieKeepList { get; set; } = new();

    // --- İsteğe bağlı yerel AI: varsayılan kapalı ---
    public bool LocalAiEnabled { get; set; }

    /// <summary>Yerel AI sunucusu adresi (Ollama, LM Studio, llama.cpp): ollama serve ile gelen standart yerel adres öntanımlı.</summary>
    public string LocalAiBaseUrl { get; set; } = "http://127.0.0.1:11434";

    /// <summary>Seçilen yerel AI modeli.</summary>
    public string? LocalAiModel { get; set; }


    // --- Telefon bağı ---
    public bool PhoneLinkEnabled { get; set; }

    /// <summary>Telefon bağının dinlediği yerel ağ portu.</summary>
    public int PhoneLinkPort { get; set; } = PhoneLinkProtocol.DefaultPort;

    // --- Gelişmiş ---
    public bool ExplorerUninstallVerb { get; set; } = true;

    /// <summary>Süresi geçmiş kabulleri listeden ayıklar.</summary>
    public void PruneExpiredAcknowledgements(DateTimeOffset now)
    {
        // This replaces the list instead of filtering it in place, so a Clone that shares no list
        // with this object is unaffected.
        HealthAcknowledgements = Engine.HealthAcknowledgement.WithoutExpired(HealthAcknowledgements, now);
    }

    /// <summary>
    /// Lists are copied so that editing the clone leaves the original intact; DNS and cookie
    /// entries are copied one by one, while HealthAcknowledgement items are shared.
    /// </summary>
    public VallevanSettings Clone()
    {
        return new VallevanSettings
        {
            LargeFileThresholdMb = LargeFileThresholdMb,
            DuplicateMinSizeKb = DuplicateMinSizeKb,
            TempFileAgeDays = TempFileAgeDays,
            JournalKeepDays = JournalKeepDays,
            OldDownloadDays = OldDownloadDays,
            ScanRoots = ScanRoots.ToList(),
            ExcludedPaths = ExcludedPaths.ToList(),
            Theme = Theme,
            Language = Language,
            ConfirmBeforeFix = ConfirmBeforeFix,
            LiveMonitor = LiveMonitor,
            IncludeDeveloperCaches = IncludeDeveloperCaches,
            DnsPrevious = DnsPrevious.Select(connection => connection.Copy()).ToList(),
            QuickCareModules = QuickCareModules.ToList(),
            NotifyAfterMaintenance = NotifyAfterMaintenance,
            AutoCareEnabled = AutoCareEnabled,
            AutoCareBackground = AutoCareBackground,
            AutoFixAfterScan = AutoFixAfterScan,
            SnapshotBeforeChange = SnapshotBeforeChange,
            AutoUpdateCheck = AutoUpdateCheck,
            LastUpdateCheck = LastUpdateCheck,
            HealthAcknowledgements = HealthAcknowledgements.ToList(),
            LastOsBuild = LastOsBuild,
            CookieKeepList = CookieKeepList.Select(entry => entry.Copy()).ToList(),
            LocalAiEnabled = LocalAiEnabled,
            LocalAiBaseUrl = LocalAiBaseUrl,
            LocalAiModel = LocalAiModel,
            PhoneLinkEnabled = PhoneLinkEnabled,
            PhoneLinkPort = PhoneLinkPort,
            ExplorerUninstallVerb = ExplorerUninstallVerb,
        };
    }
}
