using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

// Finds the log a program wrote while installing.
public interface IInstallLogSource
{
    // The log this program wrote, where one can be told apart from any other
    // installer's. Null otherwise.
    InstallLog? FindFor(InstalledProgram program);

    // Set aside a log once it has been saved, so a program installed later does
    // not pick up the same one.
    void Forget(InstallLog log, InstalledProgram program);
}
