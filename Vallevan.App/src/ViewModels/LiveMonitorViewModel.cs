using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Canlı Sistem Monitörü satırı. Pencere aktifken arka planda periyodik olarak
/// CPU/RAM/sıcaklık/ağ değerlerini toplar; pencere arkaya geçince canlı izleme
/// <see cref="Interval"/> ile beklemeye geçer (döngü iptal edilmez — pencere geri
/// öne gelince devam eder).
/// </summary>
public partial class LiveMonitorViewModel : ViewModelBase, IDisposable
{
    /// <summary>Örnekleme aralığı — 1.5 sn: çizgi akıcı gözüksün, sistemi yormasın.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1.5);

    private readonly IPerformanceSampler _sampler;
    private readonly ISettingsProvider _settings;
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty] public partial bool IsEnabled { get; private set; }
    [ObservableProperty] public partial bool IsWindowActive { get; set; } = true;
    [ObservableProperty] public partial bool HasSample { get; private set; }
    [ObservableProperty] public partial double CpuPercent { get; private set; }
    [ObservableProperty] public partial string CpuText { get; private set; } = "—";
    [ObservableProperty] public partial double MemoryPercent { get; private set; }
    [ObservableProperty] public partial string MemoryText { get; private set; } = "—";

    [NotifyPropertyChangedFor(nameof(HasTemperature))]
    [ObservableProperty] public partial string? TemperatureText { get; private set; }

    [ObservableProperty] public partial string NetDownText { get; private set; } = "—";
    [ObservableProperty] public partial string NetUpText { get; private set; } = "—";

    /// <summary>Sıcaklık yalnız sensör varken gösterilir.</summary>
    public bool HasTemperature => TemperatureText is not null;

    [ObservableProperty] public partial string? Error { get; private set; }

    public LiveMonitorViewModel(IPerformanceSampler sampler, ISettingsProvider settings)
    {
        _sampler = sampler;
        _settings = settings;
        IsEnabled = settings.Current.LiveMonitor;
        settings.Changed += OnSettingsChanged;
        // The loop is started without awaiting; it only stops through Dispose.
        _ = LoopAsync();
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
        => IsEnabled = _settings.Current.LiveMonitor;

    /// <summary>Tek seferlik örnekleme + aralıklı döngü; <see cref="Dispose"/> ile biter.</summary>
    private async Task LoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            using var timer = new PeriodicTimer(Interval);
            // The first sample runs at once, ignoring IsEnabled and IsWindowActive, so the row has
            // values before the first 1.5 s tick.
            await SampleOnceAsync(ct);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A disabled or background window skips the tick but keeps the loop alive, so
                // re-enabling or bringing the window forward resumes sampling on the next tick
                // without restarting anything.
                if (IsEnabled && IsWindowActive)
                    await SampleOnceAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose iptal etti
        }
    }

    private async Task SampleOnceAsync(CancellationToken ct)
    {
        try
        {
            // Task.Run keeps a sampler that blocks synchronously off the caller's thread; the same
            // token cancels both the queued work and the read itself.
            var sample = await Task.Run(() => _sampler.SampleAsync(ct), ct);
            Apply(sample);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must escape to LoopAsync so the loop ends; otherwise the general catch
            // would turn it into an error message and the loop would keep ticking.
            throw;
        }
        catch (Exception ex)
        {
            // ölçüm okuması hiçbir zaman akışı durdurmaz — durum satırına aktar
            Error = ex.Message;
        }
    }

    private void Apply(PerformanceSample s)
    {
        // CPU yüzdesi 100'ü aşabilir — barı 0–100 aralığıyla sınırla,
        // yüzde yazısında gerçek değeri koru.
        CpuPercent = Math.Clamp(s.CpuPercent, 0, 100);
        CpuText = L.Percent(L.Number(Math.Round(s.CpuPercent), "N0"));
        MemoryPercent = Math.Clamp(s.MemoryPercent, 0, 100);
        MemoryText = $"{SizeFormatter.Format(s.MemoryUsedBytes)} / {SizeFormatter.Format(s.MemoryTotalBytes)}";
        NetDownText = L.T($"{SizeFormatter.Format(s.NetRxBytesPerSec)}/sn");
        NetUpText = L.T($"{SizeFormatter.Format(s.NetTxBytesPerSec)}/sn");
        // A null temperature means no sensor; keeping it null hides the row through
        // HasTemperature.
        TemperatureText = s.TemperatureC is { } t
            ? $"{Math.Round(t)} °C"
            : null;
        // A successful read clears any earlier error, so the error shows only until the next good
        // sample.
        Error = null;
        HasSample = true;
    }

    public void Dispose()
    {
        _settings.Changed -= OnSettingsChanged;
        // Cancelling ends the pending timer wait or sample read, and LoopAsync swallows the
        // resulting cancellation.
        _cts.Cancel();
        _cts.Dispose();
    }
}
