using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Runs the uninstall a program brought, or removes a Store package.
/// </summary>
public interface IUninstallerRunner
{
    // Runs a program's uninstaller.
    Task<UninstallerRun> RunAsync(
        Vallevan.Windows.Rules.UninstallInvocation invocation,
        IProgress<string> progress,
        CancellationToken ct);

    // Removes a package for at most the current user: a package that is
    // installed machine-wide belongs to every account on the machine.
    Task<UninstallerRun> RemovePackageAsync(AppxPackage package, CancellationToken ct);
}
