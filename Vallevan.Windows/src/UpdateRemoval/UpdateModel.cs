using System.Runtime.Versioning;
using Vallevan.Core;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.UpdateRemoval;

/// <summary>
/// Kurulu tek bir Windows güncellemesi; bulgunun Payload'ı olarak taşınır.
/// </summary>
/// <param name="Kb">Güncellemenin KB numarası, örneğin "KB5014678".</param>
public sealed record InstalledUpdate(string Kb, string? Description, DateTimeOffset? InstalledOn, string? InstalledBy)
{
    /// <summary>"KB" öneki atılmış numara (Microsoft'un destek sayfası adresi bunu kullanır).</summary>
    public string Number => Kb[2..];
}

/// <summary>
/// DISM paket listesindeki tek bir satır.
/// </summary>
public sealed record DismPackage(string Identity, string State, string ReleaseType, string InstallTime)
{
    /// <summary>
    /// Compared without regard to case, so "installed" also matches.
    /// </summary>
    public bool IsInstalled => string.Equals(State, "Installed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Toplu güncelleştirme paketi mi.</summary>
    public bool IsRollup => Identity.StartsWith("Package_for_RollupFix", StringComparison.OrdinalIgnoreCase)
        || Identity.StartsWith("Package_for_DotNetRollup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Servicing stack packages are recognised only by this identity prefix.
    /// </summary>
    public bool IsServicingStack => Identity.StartsWith("Package_for_ServicingStack", StringComparison.OrdinalIgnoreCase);
}
