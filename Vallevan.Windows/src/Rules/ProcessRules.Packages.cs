namespace Vallevan.Windows.Rules;

/// <summary>Çalışan bir paketlenmiş uygulamanın süreci: adı ve yürütülebilir dosyasının yolu.</summary>
public sealed record PackageProcess(string Name, string ImagePath);

/// <summary>Bir programın yayıncısı ve kurulum klasörleri.</summary>
public sealed record PackageInstallInfo(string? Publisher, IReadOnlyList<string> InstallDirs)
{
    /// <summary>Bilgi yok.</summary>
    public static readonly PackageInstallInfo None = new(null, Array.Empty<string>());
}
