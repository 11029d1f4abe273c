namespace Vallevan.Windows.InstallMonitor;

// How far a watch has got. Reported to whoever is waiting. The program runs
// between Before and After.
public enum InstallMonitorStage
{
    /// <summary>
    /// Kept in the order a watch goes through them.
    /// </summary>
    Before,
    Installing,
    After,
    Saving,
}
