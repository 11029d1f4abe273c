using Vallevan.Core.Localization;
using Vallevan.Core.Shredding;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Dosya Parçalayıcı. Bu modül bir Tarama/Temizle modülü DEĞİLDİR: "parçalanacak dosya" diye
/// tanımlanabilecek hiçbir şey yoktur ve her şey gerçekten silindiği için taranamaz ve geri alınamaz.
/// <see cref="IncludedInQuickCare"/> = false ve tarama sonucu yalnızca bir bilgi satırıdır.
/// "Tüm modülleri tara" Parçalayıcıyı kapsamaz, kapsaması da gerekmez.
/// </summary>
public sealed class FileShredderModule : CareModuleBase
{
    public const string ModuleId = "shredder";

    /// <summary>Çekirdekteki asıl yol tabanlı parçalayıcı.</summary>
    public FileShredder Shredder { get; }

    /// <summary>
    /// A null platform is passed through to FileShredder unchanged; the guard decides which paths
    /// may be shredded.
    /// </summary>
    public FileShredderModule(IShredGuard guard, IShredPlatform? platform = null)
    {
        Shredder = new FileShredder(guard, platform);
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Dosya Parçalayıcı");
    public override string Description => L.T(
        "Seçtiğiniz dosya ve klasörlerin içeriğinin üzerine yazar, adlarını değiştirir ve siler; kurtarma " +
        "programları geri getiremesin diye. Windows, Program Files ve Vallevan'ın klasörleri parçalanmaz. " +
        "SSD'lerde ve eşitlenen klasörlerde güvenli silme garanti edilemez.");
    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    /// <summary>
    /// With SupportsFix false, the scan finding cannot be fixed; shredding runs only from the
    /// dedicated page or the command line.
    /// </summary>
    public override bool SupportsFix => false;          // her şey gerçekten silinir, geri alınamaz

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress,
        List<string> warnings, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Finding>>(new[]
        {
            new Finding
            {
                // A fixed Id is enough because this module only ever yields one finding.
                Id = "info",
                ModuleId = Id,
                Group = L.T("Nasıl kullanılır"),
                Title = L.T("Parçalama yalnızca istenince yapılır"),
                Detail = L.T(
                    "Araçlar › Dosya Parçalayıcı sayfasında dosya ya da klasör seçin (sürükleyip bırakabilirsiniz) " +
                    "ya da \"vallevan-cli parcala <yol>\" kullanın. Taramada hiçbir şey silinmez."),
                CanFix = false,
                SelectedByDefault = false,
            }
        });
}
