namespace Vallevan.Windows.Install;

// What the drop boxes say about the folder that was dropped.
public enum InstallOffer
{
    /// <summary>
    /// None is the default, so a zero value means nothing is offered.
    /// </summary>
    None,
    Install,
    Update,
}
