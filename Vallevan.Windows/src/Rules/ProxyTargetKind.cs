namespace Vallevan.Windows.Rules;

/// <summary>
/// Ordered from nearest to furthest from this computer.
/// </summary>
public enum ProxyTargetKind
{
    // Pointing at this computer.
    Loopback,

    // On this network: a different computer, but no-one else's.
    Private,

    // Could not be read as an address at all.
    Unknown,

    // A public address: somebody else's proxy.
    Public,
}
