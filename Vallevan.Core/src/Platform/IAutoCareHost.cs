/*
 * Declares the platform host contract for autonomous care, with a status record and a host for
 * platforms without support. The null host reports every capability as absent and returns failing
 * results.
 */
using System.Diagnostics.CodeAnalysis;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform;

public sealed record AutoCareHostStatus(
    bool TaskInstalled,
    bool TaskElevated,
    bool BackgroundRegistered,
    string Detail);

/// <summary>
/// Otonom bakımın platforma özel ev sahibi.
/// </summary>
public interface IAutoCareHost
{
    bool IsSupported { get; }
    Task<AutoCareHostStatus> GetStatusAsync(CancellationToken ct);
    Task<CommandResult> SetUpAsync(bool background, CancellationToken ct);
    Task<CommandResult> RemoveAsync(CancellationToken ct);
    Task<CommandResult> SetBackgroundAsync(bool enabled, CancellationToken ct);
    Task<CommandResult> StartNowAsync(CancellationToken ct);
    /// <summary>
    /// Null means idle time is unknown, which is what NullAutoCareHost always returns.
    /// </summary>
    TimeSpan? GetIdleTime();
    double? GetMemoryUsedPercent();
    Task<int> TrimMemoryAsync(CancellationToken ct);
}

public sealed class NullAutoCareHost : IAutoCareHost
{
    public bool IsSupported => false;

    public Task<AutoCareHostStatus> GetStatusAsync(CancellationToken ct) =>
        Task.FromResult(new AutoCareHostStatus(false, false, false,
            L.T("Bu platformda otonom bakım kurulamaz.")));

    public Task<CommandResult> SetUpAsync(bool background, CancellationToken ct) => Unsupported();
    public Task<CommandResult> RemoveAsync(CancellationToken ct) => Unsupported();
    public Task<CommandResult> SetBackgroundAsync(bool enabled, CancellationToken ct) => Unsupported();
    public Task<CommandResult> StartNowAsync(CancellationToken ct) => Unsupported();
    public TimeSpan? GetIdleTime() => null;
    public double? GetMemoryUsedPercent() => null;
    public Task<int> TrimMemoryAsync(CancellationToken ct) => Task.FromResult(0);

    /// <summary>
    /// Exit code 1 with the message in StdErr makes Success false, and ErrorSummary shows this
    /// text.
    /// </summary>
    private static Task<CommandResult> Unsupported() =>
        Task.FromResult(new CommandResult(1, "",
            L.T("Bu platformda otonom bakım kurulamaz."), false));
}
