namespace Vallevan.Windows.Scanning;

// Where an entry fires from.
public enum StartupSource
{
    /// <summary>
    /// Each source maps to a Run key or a startup folder; the 32 variants are the WOW6432Node
    /// views.
    /// </summary>
    UserRun,
    UserRunOnce,
    MachineRun,
    MachineRun32,
    MachineRunOnce,
    MachineRunOnce32,
    UserFolder,
    CommonFolder,
}
