using System.Runtime.Versioning;

namespace Vallevan.Core.Diagnostics;

/// <summary>Whether the boot got slower over the last few startups.</summary>
public enum BootTrendDirection
{
    /// <summary>Not enough startups to say.</summary>
    Unknown,

    Stable,

    /// <summary>The most recent startups are slower than the earlier ones.</summary>
    Slower,

    Faster,
}

/// <summary>Why this machine restarted without being asked.</summary>
public interface ICrashHistoryProvider
{
    Task<CrashHistoryReport> ReadAsync(CancellationToken ct);
}
