using System;

namespace Vallevan.Core.Diagnostics;

/// <summary>Bir uygulama icin cokme raporu (WER) ozeti.</summary>
public sealed record AppCrashSummary(
    string App,
    string Path,
    string Version,
    int Crashes,
    int Hangs,
    DateTimeOffset LastAt,
    string? TopModule,
    string? TopException)
{
    /// <summary>
    /// Sums two int counts without a checked context, so a huge total would wrap negative.
    /// </summary>
    public int Total => Crashes + Hangs;
}
