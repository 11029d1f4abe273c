namespace Vallevan.Windows.Parsing;

/// <summary>One installed AppX/MSIX package for the registered user, as reported by Get-AppxPackage.</summary>
public sealed record AppxPackage(
	string Name,
	string PackageFullName,
	string Version,
	string InstallLocation,
	bool IsFramework,
	bool NonRemovable,
	string SignatureKind)
{
	/// True when the package can be removed for the current user: regular package, user-removable.
	public bool IsUserRemovable =>
		!IsFramework && !NonRemovable &&
		!SignatureKind.Equals("System", StringComparison.OrdinalIgnoreCase);
}
