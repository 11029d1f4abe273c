namespace Vallevan.Core.Update;

/// <summary>
/// Yayındaki varlık ve sağlama toplamı dosyasının adı.
/// </summary>
public static class UpdateAssets
{
    public const string SumsFileName = "SHA256SUMS";

    /// <summary>
    /// Builds the expected asset name, e.g. version 1.2.3 gives "vallevan_1.2.3_amd64.deb"; unknown
    /// kinds throw.
    /// </summary>
    public static string FileName(UpdateAssetKind kind, ReleaseVersion version)
    {
        return kind switch
        {
            UpdateAssetKind.WindowsSetup => $"vallevan-{version}-windows-x64-kurulum.exe",
            UpdateAssetKind.LinuxDeb => $"vallevan_{version}_amd64.deb",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }
}
