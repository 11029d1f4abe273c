using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Install;

/// <summary>Paket içindeki tek dosya çifti: paketteki kaynak → hedefteki
/// (kurulmuş) konum (<see cref="InstallPlan.FilesFrom"/>).</summary>
/// <param name="SourcePath">Paket içindeki dosyanın yolu.</param>
/// <param name="TargetPath">Kurulu dosyanın yolu.</param>
/// <param name="Required">Paket eksikse kurulum DURUR (<c>vallevan.exe</c>);
/// değilse sadece uyarı listesine yansır.</param>
public sealed record InstallFile(string SourcePath, string TargetPath, bool Required);

/// <summary>Kaldırma kaydındaki tek değer satırı (ad/değer ve yazım türü).</summary>
/// <param name="Name">Değer adı (örn DisplayName).</param>
/// <param name="Value">Yazılan değer — dizgi ya da sayı.</param>
/// <param name="Type">Yazım türü.</param>
public sealed record RegistryValueSpec(
    string Name, object Value, RegistryValueType Type);

/// <summary>Kurulum işleminin sonucu: başarı/başarısızlık, kısa bir mesaj ve
/// uyarılar.</summary>
/// <param name="Success">Kurulum başarılı mı.</param>
/// <param name="Message">Kısa, kullanıcı-yüzlü özet.</param>
/// <param name="Warnings">Uyarılar.</param>
public sealed record InstallOutcome(
    bool Success, string Message, IReadOnlyList<string> Warnings)
{
    /// <summary>Yalnızca başarısız sonuç (kısa kullanıcı-yüzlü mesaj).</summary>
    public static InstallOutcome Fail(string message)
        => new(false, message, []);
}
