/*
 * Builds one PerformanceSample per call by turning cumulative system counters into rates,
 * differencing each against state kept from the previous call. CPU load comes from the change in
 * busy versus idle system time, and network speed from the change in byte totals divided by
 * elapsed seconds. The first call has nothing to compare with, so it reports 0 for CPU and both
 * network rates; temperature is always null and disk rates always 0.
 */
using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows;

/// <summary>
/// Samples CPU load, memory and network throughput on Windows. CPU load and the
/// net speed are differences against the previous sample;
/// <see cref="ReadNetworkTotals"/> supplies the network totals.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsPerformanceSampler : IPerformanceSampler
{
    /// <summary>
    /// Serializes calls so the previous-sample fields are read and replaced together.
    /// </summary>
    private readonly object _lock = new();
    private SystemTimes? _lastTimes;
    private (long In, long Out)? _lastNet;
    private DateTimeOffset _lastAt;

    public Task<PerformanceSample> SampleAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_lock)
        {
            var now = DateTimeOffset.Now;
            var cpu = 0.0;
            var curTimes = Win32.GetSystemTimes();
            if (curTimes is { } cur && _lastTimes is { } last)
            {
                var total = cur.Total - last.Total;
                var idle = cur.Idle - last.Idle;
                if (total > 0)
                {
                    // For example, a total delta of 1000 with an idle delta of 250 gives 75.
                    cpu = Math.Clamp(100.0 * (total - idle) / total, 0, 100);
                }
            }

            // Stored even when null, so the next call then reports 0 CPU.
            _lastTimes = curTimes;

            var mem = Win32.GetMemoryStatus();
            var usedPhysical = 0L;
            var totalPhysical = 0L;
            var pageUsed = 0L;
            var pageTotal = 0L;
            if (mem is not null)
            {
                usedPhysical = mem.UsedPhysical;
                totalPhysical = mem.TotalPhysical;
                pageUsed = mem.PageFileUsed;
                pageTotal = mem.PageFileTotal;
            }

            var nowNet = ReadNetworkTotals();
            var rx = 0L;
            var tx = 0L;
            if (_lastNet is { } prevNet && _lastAt != default)
            {
                var seconds = (now - _lastAt).TotalSeconds;
                if (seconds > 0)
                {
                    // A drop in the totals clamps to 0; 3,000,000 bytes over 2 seconds gives
                    // 1,500,000.
                    rx = (long)Math.Max(0, (nowNet.In - prevNet.In) / seconds);
                    tx = (long)Math.Max(0, (nowNet.Out - prevNet.Out) / seconds);
                }
            }

            _lastNet = nowNet;
            _lastAt = now;

            var sample = new PerformanceSample(
                now,
                cpu,
                usedPhysical,
                totalPhysical,
                pageUsed,
                pageTotal,
                TemperatureC: null,
                NetRxBytesPerSec: rx,
                NetTxBytesPerSec: tx,
                DiskReadBytesPerSec: 0,
                DiskWriteBytesPerSec: 0);
            return Task.FromResult(sample);
        }
    }
}
