using Vallevan.Core.GameMode;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Rules;
using System.ServiceProcess;

namespace Vallevan.Windows.GameMode;

/// <summary>
/// Windows services (`ServiceController`) and power plans (`powercfg`), and memory through the platform's auto-care provider.
///
/// `ServiceController` is synchronous and blocking, so the service methods run on the thread pool.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGameModeBackend : IGameModeBackend
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
    private PlatformServices _services;

    public WindowsGameModeBackend(PlatformServices services)
    {
        _services = services;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    public async Task<IReadOnlyList<PowerScheme>> ReadPowerSchemesAsync(CancellationToken ct)
    {
        // Both powercfg calls go through the cmd wrapper so that localized plan names reach the
        // parser as UTF-8.
        var result = await RunPowerCfgAsync("/list", ct).ConfigureAwait(false);
        // No listing was produced (powercfg absent, or it refused) - report nothing rather than read an empty listing.
        if (!result.Success)
            return null;

        var schemes = PowerCfgParser.ParseList(result.StdOut);
        // An empty parse is reported as null, the same as a failed command.
        if (schemes.Count == 0)
            return null;

        // The listing carries the active marker on itself; only a listing without one needs `getactivescheme`.
        if (schemes.Any(static s => s.Active))
            return schemes;

        var active = await RunPowerCfgAsync("/getactivescheme", ct).ConfigureAwait(false);
        // If getactivescheme fails, null is passed and the schemes come back as WithActive returns
        // them.
        return PowerCfgParser.WithActive(schemes, active.Success ? PowerCfgParser.ParseActive(active.StdOut) : null);
    }

    /// <remarks>
    /// Runs through `cmd /c chcp 65001` so powercfg's output, localized plan names included, reaches the parser as UTF-8
    /// regardless of the system's OEM code page.
    /// </remarks>
    private Task<CommandResult> RunPowerCfgAsync(string args, CancellationToken ct) =>
        _services.Commands.RunAsync("cmd.exe", ["/c", $"chcp 65001 >nul & powercfg {args}"], ct, CommandTimeout);

    /// <remarks>
    /// The guid is checked against `PowerCfgParser.IsValidGuid` before it is passed on as its own argument.
    /// </remarks>
    public async Task<string> SetPowerSchemeAsync(string guid, CancellationToken ct)
    {
        if (!PowerCfgParser.IsValidGuid(guid))
            return L.T("Geçersiz güç planı.");

        // The GUID goes to powercfg.exe directly, without cmd.exe, so no shell ever reads it.
        var result = await _services.Commands.RunAsync("powercfg.exe", PowerCfgParser.SetActiveArgs(guid), ct, CommandTimeout).ConfigureAwait(false);

        // Null means success; any other value is a message to show.
        return result.Success ? null : $"powercfg {result.ExitCode}: {result.ErrorSummary}";
    }

    public Task<IReadOnlyList<ServiceSnapshot>> StoppableServicesAsync(CancellationToken ct) =>
        Task.Run(() => GameModeServiceRules.Select(ReadCandidates()), ct);

    public Task<IReadOnlyList<ServiceSnapshot>> CandidateServicesAsync(CancellationToken ct) =>
        Task.Run(() => GameModeServiceRules.Describe(ReadCandidates()), ct);

    /// <summary>
    /// Candidates that can't be opened, such as uninstalled ones, come back null and are dropped by
    /// OfType.
    /// </summary>
    private static List<ServiceSnapshot> ReadCandidates() =>
        GameModeServiceRules.Candidates.Select(static c => Read(c.Name)).OfType<ServiceSnapshot>().ToList();

    public Task<ServiceSnapshot> QueryServiceAsync(string name, CancellationToken ct) =>
        Task.Run(() => Read(name), ct);

    /// <remarks>Returns null when the service can't be opened, for example when it isn't installed.</remarks>
    private static ServiceSnapshot Read(string name)
    {
        try
        {
            // ServiceController opens the service lazily, so a missing service fails on the Status
            // read and lands in the catch below.
            using var controller = new ServiceController(name);
            var status = controller.Status;
            // ServiceName comes from the controller's own name; an empty display name falls back
            // to the requested name.
            return new ServiceSnapshot(controller.ServiceName, string.IsNullOrWhiteSpace(controller.DisplayName) ? name : controller.DisplayName,
                status == ServiceControllerStatus.Running, controller.CanStop, controller.StartType == ServiceStartMode.Disabled, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <remarks>
    /// Blocks on `WaitForStatus`, so it runs on the thread pool. Protected services are never stopped.
    /// </remarks>
    public Task<string> StopServiceAsync(string name, CancellationToken ct) =>
        Task.Run(() => Control(name, stop: true), ct);

    public Task<string> StartServiceAsync(string name, CancellationToken ct) =>
        Task.Run(() => Control(name, stop: false), ct);

    private static string Control(string name, bool stop)
    {
        // The protected list is checked before any service is opened; starting is never blocked.
        if (stop && GameModeServiceRules.Protected.Contains(name))
            return L.T("Bu servis korunuyor; durdurulmaz.");

        try
        {
            using var controller = new ServiceController(name);
            var target = stop ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
            // A service that is already in the target state counts as a success, so repeating a
            // call is harmless.
            if (controller.Status == target)
                return null;

            if (stop) controller.Stop(); else controller.Start();
            // If the target state is not reached within 30 seconds, a TimeoutException is thrown;
            // the message below states the same 30 seconds and must change together with
            // ServiceTimeout.
            controller.WaitForStatus(target, ServiceTimeout);
            return null;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return stop ? L.T("30 saniyede durmadı.") : L.T("30 saniyede başlamadı.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // GetBaseException yields the innermost error, often the Win32 reason such as access
            // denied.
            return ex.GetBaseException().Message;
        }
    }

    public double? MemoryUsedPercent() => _services.AutoCare?.GetMemoryUsedPercent();

    /// <remarks>Without an auto-care provider nothing is trimmed and zero is reported.</remarks>
    public Task<int> TrimBackgroundMemoryAsync(CancellationToken ct) => _services.AutoCare?.TrimMemoryAsync(ct) ?? Task.FromResult(0);

    public (int Pid, DateTimeOffset? StartedAt) CurrentProcess() => GameModeOwner.Current();
    public bool IsProcessAlive(int pid, DateTimeOffset? startedAt) => GameModeOwner.IsAlive(pid, startedAt);
}
