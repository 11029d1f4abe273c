using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// What is being removed: an installed program (uninstall entry), a Store package or a portable
/// folder. <see cref="Source"/> is what it was resolved from ("kayit:&lt;key&gt;", "appx:&lt;name&gt;" or
/// the path given); <see cref="Link"/> is the uninstall page's finding id, so journal entries
/// point back to it.
/// </summary>
public sealed record RemovalTarget(RemovalTargetKind Kind, string DisplayName, string Source)
{
    public InstalledProgram? Program { get; init; }
    public AppxPackage? Package { get; init; }
    public string? PortableFolder { get; init; }
    public string? PortableExe { get; init; }
    public string? Publisher { get; init; }
    public string? Version { get; init; }
    public long SizeBytes { get; init; }

    public string? InstallFolder => Program?.InstallLocation is { Length: > 0 } loc ? WinPath.Clean(loc)
        : Package?.InstallLocation is { Length: > 0 } pkg ? pkg : PortableFolder;

    public string Link => Program is { } p ? p.Id
        : Package is { } a ? RemovalArguments.PackageLinkPrefix + a.PackageFullName : "portable:" + PortableFolder;

    /// <summary>Whether removing it touches machine-wide places: an HKLM entry, or a portable folder outside the user's profile.</summary>
    public bool IsPerMachine(RemovalSafety safety) => Kind switch
    {
        RemovalTargetKind.Installed => Program?.Root == RegistryRoot.LocalMachine,
        RemovalTargetKind.Portable => PortableFolder is { } f && !RemovalSafety.IsSameOrInside(f, safety.Locations.Folders.UserProfile),
        _ => false,
    };

    public static RemovalTarget ForProgram(InstalledProgram p) => new(RemovalTargetKind.Installed, p.DisplayName,
        RemovalArguments.RegistryLinkPrefix + RegistryRootNames.Short(p.Root) + @"\" + p.Key)
    {
        Program = p,
        Publisher = p.Publisher,
        Version = p.Version,
        SizeBytes = p.SizeBytes,
    };
}
