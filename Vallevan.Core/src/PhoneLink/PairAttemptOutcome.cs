namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Result of one pairing try. Only WrongCode counts toward the limit; Locked means the open code is
/// spent and a new one is needed.
/// </summary>
public enum PairAttemptOutcome
{
    /// <summary>The code was correct and the TLS certificate matched.</summary>
    Accepted,

    /// <summary>Wrong code; the attempt was counted.</summary>
    WrongCode,

    /// <summary>Too many wrong attempts; another code is needed.</summary>
    Locked,

    /// <summary>No waiting window is open.</summary>
    NoActiveCode,

    /// <summary>Another pairing attempt is already in progress.</summary>
    Busy
}
