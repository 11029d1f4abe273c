using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>An installed package the catalog names.</summary>
public sealed record PreinstalledMatch(PreinstalledApp App, AppxPackage Package)
{
    /// <summary>"Name_PublisherId" from the full name "Name_Version_Arch_Resource_PublisherId".</summary>
    public string PackageFamilyName => PreinstalledAppCatalog.FamilyName(Package.PackageFullName);
}
