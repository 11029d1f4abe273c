namespace Vallevan.Core.PhoneLink;

/// <summary>Status of the optional listener that accepts a phone. It is on only briefly while the pairing code is open.</summary>
public enum PhoneLinkState
{
    /// <summary>No listener is running; nothing is accepting a phone.</summary>
    Off,

    /// <summary>The listener is running and waiting for a phone to prove the code.</summary>
    Listening,

    /// <summary>The port or certificate could not be readied.</summary>
    Error
}
