using System.Security.Cryptography;
using System.Text;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// The pairing window: a six-digit code valid for <see cref="PhoneLinkProtocol.CodeLifetime"/>, at most
/// <see cref="PhoneLinkProtocol.MaxCodeAttempts"/> wrong tries, and one phone at a time awaiting approval.
/// </summary>
public sealed class PairingSession
{
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private PairingPhase _phase = PairingPhase.Idle;
    private string? _code;
    private DateTimeOffset _expires;
    private int _attemptsLeft;

    public PairingSession(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>Raised after the phase changes (on the thread that changed it).</summary>
    public event Action? Changed;

    public PairingPhase Phase { get { lock (_gate) { ExpireLocked(); return _phase; } } }

    /// <summary>The open code while waiting for a phone; null otherwise.</summary>
    public string? Code { get { lock (_gate) { ExpireLocked(); return _phase == PairingPhase.WaitingForPhone ? _code : null; } } }

    /// <summary>Time left on the open code; null when none is open.</summary>
    public TimeSpan? Remaining
    {
        get
        {
            lock (_gate)
            {
                ExpireLocked();
                return _phase == PairingPhase.WaitingForPhone ? _expires - _time.GetUtcNow() : null;
            }
        }
    }

    public int AttemptsLeft { get { lock (_gate) return _attemptsLeft; } }

    /// <summary>Name of the phone that proved the code and awaits approval on this PC.</summary>
    public string? PendingPhoneName { get; private set; }

    /// <summary>Opens a new code (replacing an open one); null while a phone awaits approval.</summary>
    public string? Start()
    {
        string code;
        lock (_gate)
        {
            if (_phase == PairingPhase.Confirming) return null;
            _code = code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            _expires = _time.GetUtcNow() + PhoneLinkProtocol.CodeLifetime;
            _attemptsLeft = PhoneLinkProtocol.MaxCodeAttempts;
            PendingPhoneName = null;
            _phase = PairingPhase.WaitingForPhone;
        }
        Changed?.Invoke();
        return code;
    }

    /// <summary>Checks a code from a phone; a correct one moves the session to Confirming until <see cref="Complete"/>.</summary>
    public PairAttempt Submit(string code, string phoneName)
    {
        PairAttempt result;
        lock (_gate)
        {
            ExpireLocked();
            if (_phase == PairingPhase.Confirming) return new PairAttempt(PairAttemptOutcome.Busy, _attemptsLeft);
            if (_phase == PairingPhase.Locked) return new PairAttempt(PairAttemptOutcome.Locked, 0);
            if (_phase != PairingPhase.WaitingForPhone || _code is null) return new PairAttempt(PairAttemptOutcome.NoActiveCode, 0);
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(_code)))
            {
                _phase = PairingPhase.Confirming;
                PendingPhoneName = phoneName;
                result = new PairAttempt(PairAttemptOutcome.Accepted, _attemptsLeft);
            }
            else if (--_attemptsLeft <= 0)
            {
                _attemptsLeft = 0;
                _phase = PairingPhase.Locked;
                result = new PairAttempt(PairAttemptOutcome.Locked, 0);
            }
            else
            {
                return new PairAttempt(PairAttemptOutcome.WrongCode, _attemptsLeft);
            }
        }
        Changed?.Invoke();
        return result;
    }

    /// <summary>Ends a confirmation: the phone was added, or it was refused.</summary>
    public void Complete(bool paired)
    {
        lock (_gate)
        {
            if (_phase != PairingPhase.Confirming) return;
            _phase = paired ? PairingPhase.Paired : PairingPhase.Rejected;
            _code = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Closes an open code; a code no longer open is left as it is.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_phase is not (PairingPhase.WaitingForPhone or PairingPhase.Confirming)) return;
            _phase = PairingPhase.Cancelled;
            _code = null;
        }
        Changed?.Invoke();
    }

    private void ExpireLocked()
    {
        if (_phase == PairingPhase.WaitingForPhone && _time.GetUtcNow() >= _expires)
        {
            _phase = PairingPhase.Expired;
            _code = null;
        }
    }
}
