/*
 * Returns a fixed sample machine description as an already completed task, with no I/O, and
 * ignores the token.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.App.Design;

/// <summary>Sample machine description of the design platform.</summary>
internal sealed class DesignSystemInfoProvider : ISystemInfoProvider
{
    /// <summary>
    /// A binary gigabyte as a long; 1024 * GB is 2^40 bytes.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    public Task<SystemInfo> GetAsync(CancellationToken ct) => Task.FromResult(new SystemInfo(
        "Ubuntu", "24.04 LTS", "6.8.0-45-generic", "vallevan-ornek", "kullanici", "AMD Ryzen 7 5800X", 16, 32 * GB,
        TimeSpan.FromHours(26),
        [new(L.T("Sistem"), "/", "ext4", 512 * GB, 118 * GB), new(L.T("Ev"), "/home", "ext4", 1024 * GB, 397 * GB)],
        false, "x86_64"));
}
