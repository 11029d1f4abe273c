/*
 * Connects a platform game-mode module to the desktop app's lifetime. Attach returns null when no
 * module exists or its backend reports no support. Otherwise it starts a background recovery pass
 * and hooks the exit event. Recovery shows a notification only when changes were actually undone.
 * Exit turns an active game mode off within a bounded wait, and errors from either path go to
 * standard error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Vallevan.Core.Engine;
using Vallevan.Core.GameMode;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.App.Services;

/// <summary>
/// Oyun modunun uygulama yaşam döngüsüne bağlanması.
/// </summary>
public sealed class GameModeLifecycle
{
    /// <summary>
    /// Bounds both the cancellation token and the Wait call in RestoreOnExit, so shutdown blocks
    /// for at most 45 seconds.
    /// </summary>
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(45);

    private readonly GameModeModule _module;
    private readonly CareEngine _engine;

    private GameModeLifecycle(GameModeModule module, CareEngine engine)
    {
        _module = module;
        _engine = engine;
    }

    /// <summary>
    /// Platformdaki oyun modu modülünü bulup uygulama yaşam döngüsüne bağlar; destek yoksa
    /// hiçbir şey yapmaz.
    /// </summary>
    public static GameModeLifecycle? Attach(
        IClassicDesktopStyleApplicationLifetime desktop,
        IPlatform platform,
        CareEngine engine)
    {
        var module = platform.Modules.OfType<GameModeModule>().FirstOrDefault();
        if (module is null || !module.Controller.Backend.IsSupported)
        {
            return null;
        }

        var lifecycle = new GameModeLifecycle(module, engine);
        // The task is discarded so Attach returns at once; RecoverAsync catches its own
        // exceptions.
        _ = lifecycle.RecoverAsync();
        desktop.Exit += (_, _) => lifecycle.RestoreOnExit();
        return lifecycle;
    }

    /// <summary>
    /// Hizmet oyun modundan çıkamadan yitmişse geri alım ateşlenir.
    /// </summary>
    private async Task RecoverAsync()
    {
        try
        {
            var report = await Task.Run(() => _module.RecoverAsync(_engine, CancellationToken.None));
            // A null report, a null Done list or an empty Done list all mean nothing was restored,
            // so no notification is shown.
            if (report is null || report.Done is null || report.Done.Count == 0)
            {
                return;
            }

            await DesktopNotifier.NotifyAsync(
                L.T("Oyun modu geri yüklendi"),
                L.T($"Vallevan oyun modu açıkken kapanmıştı; değişiklikler geri alındı: {report.Summary}")!,
                CancellationToken.None);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[vallevan] oyun modu geri yüklenemedi: " + error.Message);
        }
    }

    private void RestoreOnExit()
    {
        try
        {
            if (!_module.Controller.IsOn())
            {
                return;
            }

            using var cts = new CancellationTokenSource(ExitTimeout);
            // Wait returns false on timeout without throwing. A faulted or cancelled SetAsync
            // throws AggregateException, which the catch below logs.
            Task.Run(() => _module.SetAsync(_engine, false, cts.Token)).Wait(ExitTimeout);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("[vallevan] oyun modu kapatılamadı (bir sonraki açılışta geri yüklenir): " + error.Message);
        }
    }
}
