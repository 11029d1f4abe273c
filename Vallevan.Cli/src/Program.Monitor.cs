using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// `izle [saniye]`: one line of live CPU, memory and network use per second from the
    /// platform's sampler, for the given number of seconds (default 10). The first reading only
    /// primes the CPU counters and is not printed.
    /// </summary>
    private static async Task<int> MonitorAsync(IPlatform platform, string? secondsText, CancellationToken ct)
    {
        if (!TryPositive(secondsText, 10, out var seconds))
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli izle [saniye] (saniye pozitif tamsayı)"));
            return 2;
        }

        await platform.Performance.SampleAsync(ct);
        for (var i = 0; i < seconds; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            var s = await platform.Performance.SampleAsync(ct);
            var temperature = s.TemperatureC is { } c ? $" · {c:0}°C" : "";
            Console.WriteLine(L.T($"{s.At.ToLocalTime():HH:mm:ss}  CPU %{s.CpuPercent,3:0} · " +
                $"bellek {SizeFormatter.Format(s.MemoryUsedBytes)} / {SizeFormatter.Format(s.MemoryTotalBytes)} · " +
                $"ağ ↓ {SizeFormatter.Format(s.NetRxBytesPerSec)}/sn ↑ {SizeFormatter.Format(s.NetTxBytesPerSec)}/sn{temperature}"));
        }

        return 0;
    }
}
