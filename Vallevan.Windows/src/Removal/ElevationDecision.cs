namespace Vallevan.Windows.Removal;

// Where an uninstall runs given the elevation it needs.
public enum ElevationDecision
{
    /// <summary>
    /// RunHere is the default, so no decision means no relaunch.
    /// </summary>
    RunHere,
    Relaunch,
    RunHereSkipElevated,
}
