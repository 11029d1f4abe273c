using System;

namespace Vallevan.Core.Diagnostics;

/// <summary>Kernel-Power 41 — beklenmeyen kapanis (cokme/guc kesintisi).</summary>
public sealed record UnexpectedShutdownRecord(
    DateTimeOffset At,
    bool DuringSleep,
    bool PowerButtonPressed);
