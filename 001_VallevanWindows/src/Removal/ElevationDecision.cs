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
    // Names the wizard and the CLI use: relaunch elevated (after asking), or skip what needs it.
    AskFirst = Relaunch,
    RequiredForRemoval = Relaunch,
    AutoSkips = RunHereSkipElevated,
}
