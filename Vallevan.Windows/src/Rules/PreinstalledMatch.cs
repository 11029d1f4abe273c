using Vallevan.Windows.Parsing;
using Vallevan.Windows.Removal;

namespace Vallevan.Windows.Rules;

/// <summary>An installed package the catalog names.</summary>
public sealed record PreinstalledMatch(PreinstalledApp App, AppxPackage Package)
{
    /// <summary>"Name_PublisherId" from the full name "Name_Version_Arch_Resource_PublisherId".</summary>
    public string PackageFamilyName => LeftoverScanner.PackageFamilyName(Package.PackageFullName) ?? Package.PackageFullName;
}
