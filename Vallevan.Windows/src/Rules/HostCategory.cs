namespace Vallevan.Windows.Rules;

// What kind of host a hosts file line names.
public enum HostCategory
{
    /// <summary>
    /// Other is the default for a host that matches no known group.
    /// </summary>
    Other,
    Popular,
    Security,
    WindowsUpdate,
    Local,
    Docker,
}
