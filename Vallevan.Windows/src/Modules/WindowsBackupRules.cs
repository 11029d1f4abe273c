/*
 * Turns a WindowsBackupProbe into findings and supplies the parsers that BackupModule uses to
 * build that probe. FileHistoryConfigured scans config text for a non-empty TargetUrl, and
 * OneDriveFolders matches shell-folder paths against OneDrive roots. Evaluate adds a fixable
 * System Protection finding, a no-backup finding, and an info finding for each backup present.
 * ProtectionFindingId links the fixable finding to BackupModule's fix and undo checks.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Windows.Modules;

/// <summary>
/// "Bulunan yedekleme". Dosya Geçmişi, OneDrive klasör yedeği ve sistem koruması ayrı ayrı bilgi
/// bulgusu olarak raporlanır; sistem koruması kapalıysa düzeltilebilir bir bulgu, üçü de yoksa
/// "yedek bulunamadı" bulgusu eklenir.
/// </summary>
public static class WindowsBackupRules
{
    /// <summary>
    /// <see cref="BackupModule"/>'ün düzeltebildiği tek bulgunun kimliği: sistem koruması kapalı.
    /// </summary>
    public const string ProtectionFindingId = "system-protection-off";

    /// <summary>
    /// Dosya Geçmişi'nin <c>Config1.xml</c> / <c>Config2.xml</c> dosyasında boş olmayan bir
    /// <c>&lt;TargetUrl&gt;</c> varsa Dosya Geçmişi yapılandırılmış sayılır.
    /// </summary>
    public static bool FileHistoryConfigured(string? configXml)
    {
        if (string.IsNullOrEmpty(configXml))
            return false;

        // This is a plain case-insensitive text search, not XML parsing: it takes the first
        // opening tag and the first closing tag after it. For example,
        // "<TargetUrl>E:\</TargetUrl>" gives true and "<TargetUrl>  </TargetUrl>" gives false.
        int head = configXml.IndexOf("<TargetUrl>", StringComparison.OrdinalIgnoreCase);
        if (head < 0)
            return false;
        int end = configXml.IndexOf("</TargetUrl>", head, StringComparison.OrdinalIgnoreCase);
        // end is -1 when no closing tag follows, which fails end > head.
        return end > head && configXml[(head + "<TargetUrl>".Length)..end].Trim().Length > 0;
    }

    /// <summary>
    /// Kişisel kabuk klasörlerinden bir OneDrive kökünün altında olanların görünen adlarını döndürür.
    /// </summary>
    public static IReadOnlyList<string> OneDriveFolders(
        IReadOnlyDictionary<string, string?> shellFolders, IReadOnlyList<string> oneDriveRoots, string userProfile)
    {
        // Each root ends in exactly one backslash, so a prefix match cannot take C:\OneDriveX for
        // C:\OneDrive. Blank roots are dropped, and with none left nothing can match.
        var roots = oneDriveRoots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.TrimEnd('\\') + "\\").ToList();
        if (roots.Count == 0)
            return Array.Empty<string>();

        var folders = new List<string>();
        foreach (var (shellFolder, path) in shellFolders)
        {
            if (string.IsNullOrWhiteSpace(path))
                continue;
            string expanded = path
                .Replace("%USERPROFILE%", userProfile, StringComparison.OrdinalIgnoreCase)
                .Replace("%OneDrive%", roots[0].TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (roots.Any(r => expanded.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                folders.Add(DisplayName(shellFolder));
        }
        return folders;
    }

    /// <summary>
    /// Unknown keys fall back to the raw registry value name.
    /// </summary>
    private static string DisplayName(string shellFolder) => shellFolder switch
    {
        "Desktop" => L.T("Masaüstü"),
        "Personal" => L.T("Belgeler"),
        "My Pictures" => L.T("Resimler"),
        _ => shellFolder,
    };

    /// <summary>
    /// SystemProtectionOn is three-valued: false adds the fixable finding, true adds an info
    /// finding, and null adds neither.
    /// </summary>
    public static IReadOnlyList<Finding> Evaluate(WindowsBackupProbe p, string moduleId)
    {
        var findings = new List<Finding>();

        if (p.SystemProtectionOn == false)
        {
            findings.Add(new Finding
            {
                Id = ProtectionFindingId,
                ModuleId = moduleId,
                Group = L.T("Geri yükleme noktaları"),
                Title = L.T("Sistem koruması kapalı"),
                Detail = L.T(
                    $"{p.SystemDrive} sürücüsünde geri yükleme noktası oluşturulamıyor; bir sürücü ya da güncelleme sorun çıkarırsa sistemi önceki bir ana döndüremezsiniz. Açmak, geri yükleme noktaları için sürücüde disk alanının küçük bir bölümünü (genelde %3–10) ayırır."),
                ManualSteps = L.T("Başlat'ta \"Geri yükleme noktası oluştur\"u açın, sistem sürücüsünü seçip Yapılandır › \"Sistem korumasını aç\"ı işaretleyin."),
                Severity = Severity.Low,
                CanFix = true,
                SelectedByDefault = false,
                SafeToAutoApply = false,
                RequiresElevation = true,
            });
        }

        // Needs protection known to be off, so an unknown state never raises this finding. When it
        // does fire, it is added alongside the fixable protection finding, not instead of it.
        if (!p.FileHistoryConfigured && p.OneDriveFolders.Count == 0 && p.SystemProtectionOn == false)
        {
            findings.Add(new Finding
            {
                Id = "backup-none",
                ModuleId = moduleId,
                Group = L.T("Yedek"),
                Title = L.T("Yedek bulunamadı"),
                Detail = L.T("Dosya Geçmişi kapalı, OneDrive klasör yedeklemesi (Windows Yedekleme) görünmüyor ve sistem koruması kapalı. Bir disk arızasında ya da istenmeyen bir değişiklikten sonra dosyalarınızı geri getirmenin en sağlam yolu bir yedektir."),
                ManualSteps = L.T("Ayarlar › Hesaplar › Windows Yedekleme'den klasörlerinizi yedeklemeyi açın ya da Denetim Masası › Dosya Geçmişi'nden harici bir diske yedekleyin."),
                Severity = Severity.Low,
                CanFix = false,
                SelectedByDefault = false,
            });
        }

        // Each backup found gets its own info finding, so several can appear together.
        if (p.FileHistoryConfigured)
            findings.Add(Info(moduleId, "file-history", L.T("Dosya Geçmişi yapılandırılmış"), L.T("Kişisel dosyalarınız seçtiğiniz sürücüye yedekleniyor.")));
        if (p.OneDriveFolders.Count > 0)
            findings.Add(Info(moduleId, "onedrive",
                L.T("OneDrive klasör yedeklemesi açık"),
                L.T($"{string.Join(", ", p.OneDriveFolders)} OneDrive'a yedekleniyor.")));
        if (p.SystemProtectionOn == true)
            findings.Add(Info(moduleId, "system-protection",
                L.T($"Sistem koruması açık ({p.SystemDrive})"),
                L.T("Vallevan değişiklikten önce geri yükleme noktası oluşturabilir.")));

        return findings;
    }

    /// <summary>
    /// Info findings share one group and are never fixable or preselected.
    /// </summary>
    private static Finding Info(string moduleId, string id, string title, string detail) => new()
    {
        Id = id,
        ModuleId = moduleId,
        Group = L.T("Bulunan yedekleme"),
        Title = title,
        Detail = detail,
        Severity = Severity.Info,
        CanFix = false,
        SelectedByDefault = false,
    };
}

/// <summary>Bkz. <see cref="WindowsBackupRules"/> — kuralın okuduğu şeyin tamamı.</summary>
public sealed record WindowsBackupProbe(
    bool FileHistoryConfigured,
    IReadOnlyList<string> OneDriveFolders,
    bool? SystemProtectionOn,
    string SystemDrive);
