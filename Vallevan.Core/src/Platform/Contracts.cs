using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform;

/// <summary>Bir zamanlanmış bakım görevinin durumu. Nötr görünüm.</summary>
public sealed record ScheduleStatus(
    bool Installed,
    ScheduleInterval? Interval,
    DateTimeOffset? NextRun,
    string? Detail);

/// <summary>Zamanlayıcı desteği olmayan platformlar için boş <see
/// cref="IMaintenanceScheduler"/> uygulaması.</summary>
public sealed class NullScheduler : IMaintenanceScheduler
{
    public bool IsSupported => false;
    /// <summary>
    /// Installed is always false and the interval and next run are null, so callers can show the
    /// localized detail text instead of a schedule.
    /// </summary>
    public Task<ScheduleStatus> GetStatusAsync(CancellationToken ct)
        => Task.FromResult(new ScheduleStatus(false, null, null, L.T("Bu platformda zamanlayıcı yok.")));
    /// <summary>
    /// Install and remove both report exit code 1 with the same message, so a caller checking only
    /// the exit code sees a failure.
    /// </summary>
    public Task<CommandResult> InstallAsync(ScheduleInterval interval, CancellationToken ct)
        => Task.FromResult(new CommandResult(1, "", L.T("Bu platformda zamanlayıcı yok."), false));
    public Task<CommandResult> RemoveAsync(CancellationToken ct)
        => Task.FromResult(new CommandResult(1, "", L.T("Bu platformda zamanlayıcı yok."), false));
}

/// <summary>Bir örnekleme penceresinin performans anlık görüntüsü.</summary>
public sealed record PerformanceSample(
    DateTimeOffset At,
    double CpuPercent,
    long MemoryUsedBytes,
    long MemoryTotalBytes,
    long SwapUsedBytes,
    long SwapTotalBytes,
    double? TemperatureC,
    long NetRxBytesPerSec,
    long NetTxBytesPerSec,
    long DiskReadBytesPerSec,
    long DiskWriteBytesPerSec)
{
    /// <summary>RAM yüzdesi 0–100.</summary>
    public double MemoryPercent => MemoryTotalBytes == 0 ? 0 : 100.0 * MemoryUsedBytes / MemoryTotalBytes;

    /// <summary>Swap yüzdesi 0–100.</summary>
    public double SwapPercent => SwapTotalBytes == 0 ? 0 : 100.0 * SwapUsedBytes / SwapTotalBytes;
}

/// <summary>Yetkili komut çalıştırıcı; desteklenmeyen işlemler için
/// varsayılan olarak başarısız sonuç döner.</summary>
public interface IPrivilegedRunner
{
    bool IsAvailable { get; }

    /// <summary>
    /// Separate from IsAvailable: a process can already run elevated even when no elevation helper
    /// exists.
    /// </summary>
    bool IsAlreadyElevated { get; }

    Task<CommandResult> RunAsync(
        string file,
        IReadOnlyList<string> args,
        CancellationToken ct,
        TimeSpan? timeout = null);

    /// <summary>Verilen dosyaları tek bir yetkili <c>rm -f</c> çağrısıyla siler.
    /// Liste boşsa hiçbir şey çalıştırmadan başarılı sonuç döner.</summary>
    Task<CommandResult> DeleteFilesAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // An empty list must short-circuit here: rm with only "-f --" and no operands still
        // succeeds, but this path skips starting an elevated process at all. The result uses exit
        // code 0 with empty output.
        if (paths.Count == 0) return Task.FromResult(new CommandResult(0, "", "", false));
        // Tüm yollar tek çağrıda toplu işlenir; başarısızlığı çağıran tarafa bırakır.
        return RunAsync(
            "rm",
            ["-f", "--", .. paths],
            ct);
    }

    /// <summary>Yetkili dosya yazma; varsayılan uygulama desteklenmiyor
    /// sonucu döner.</summary>
    Task<CommandResult> WriteFileAsync(string path, string content, CancellationToken ct) =>
        Task.FromResult(new CommandResult(1, "", L.T("Bu platformda yetkili dosya yazma desteklenmiyor."), false));

    /// <summary>
    /// Like the other defaults below, this returns exit code 1 with a localized message and starts
    /// nothing; platforms that support the operation override it.
    /// </summary>
    Task<CommandResult> WriteSysfsAsync(string path, string value, CancellationToken ct) =>
        Task.FromResult(new CommandResult(1, "", L.T("Bu platformda sysfs yazma desteklenmiyor."), false));

    Task<CommandResult> InstallPackageFileAsync(string path, string sha256, CancellationToken ct) =>
        Task.FromResult(new CommandResult(1, "", L.T("Bu platformda paket kurulumu desteklenmiyor."), false));

    Task<CommandResult> RestartServicesAsync(IReadOnlyList<string> units, CancellationToken ct) =>
        Task.FromResult(new CommandResult(1, "", L.T("Bu platformda servis yeniden başlatma desteklenmiyor."), false));
}

/// <summary>Bir sürücü/bölüm, dolum durumuyla.</summary>
public sealed record VolumeInfo(string Name, string MountPoint, string FileSystem, long TotalBytes, long FreeBytes)
{
    /// <summary>
    /// Clamped at zero so a reported free size larger than the total never yields a negative used
    /// size. For example, total 100 and free 120 gives 0, not -20.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>Dolu oranı, 0–1 arası.</summary>
    public double UsedFraction => TotalBytes == 0 ? 0 : (double)UsedBytes / TotalBytes;
}
