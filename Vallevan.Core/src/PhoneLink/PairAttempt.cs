namespace Vallevan.Core.PhoneLink;

/// <summary>Answer to one submitted pairing code; AttemptsLeft counts the wrong codes still allowed.</summary>
public sealed record PairAttempt(PairAttemptOutcome Outcome, int AttemptsLeft);
