using System;

namespace Vallevan.Core.Diagnostics;

/// <summary>Bir acilis — BootPerformanceDiagnostics olay 100. Surelerin hepsi ms.</summary>
public sealed record BootRecord(
    DateTimeOffset At,
    int BootMs,
    int? MainPathMs,
    int? PostBootMs,
    bool Degraded);
