namespace Vallevan.Core.PhoneLink;

/// <summary>Where the pairing flow currently is.</summary>
public enum PairingPhase
{
    /// <summary>
    /// No code is open and nothing is listening for a phone.
    /// </summary>
    Idle,
    WaitingForPhone,

    /// <summary>A phone is connecting and proving the code; not a final answer.</summary>
    Confirming,
    /// <summary>
    /// Paired through Cancelled are final phases; each ends the code's window.
    /// </summary>
    Paired,
    Rejected,
    Expired,
    Locked,
    Cancelled
}
