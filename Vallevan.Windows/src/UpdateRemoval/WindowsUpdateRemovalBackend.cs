/*
 * Supplies the commands behind update removal. Listing runs a PowerShell CIM query with the
 * caller's own rights and returns compact JSON. wusa and DISM run through the privileged runner
 * from the system directory under a shared 60-minute limit. A pending reboot is read from two
 * registry keys, and either one counts.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Vallevan.Core;
using Vallevan.Core.Platform;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.UpdateRemoval;

/// <summary>Listeleme oturum yetkisiyle PowerShell üzerinden, kaldırma ayrıcalıklı yoldan wusa ya da DISM ile çalışır.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateRemovalBackend : IUpdateRemovalBackend
{
    /// <summary>
    /// This limit is shared by every wusa and DISM run.
    /// </summary>
    private static readonly TimeSpan RemoveTimeout = TimeSpan.FromMinutes(60);

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;

    public WindowsUpdateRemovalBackend(PlatformServices services, IRegistry registry)
    {
        _services = services;
        _registry = registry;
    }

    /// <summary>
    /// Errors are silenced, and an InstalledOn that cannot be converted becomes null instead of
    /// failing the query. The @() wrapper makes a single update still serialize as a JSON array,
    /// and the whole query is limited to two minutes.
    /// </summary>
    public Task<CommandResult> ListAsync(CancellationToken ct) =>
        // CIM sorgusu; kurulum tarihi "yyyy-MM-dd" biçiminde döner.
        PowerShellRunner.RunAsync(_services.Commands,
            "$ErrorActionPreference='SilentlyContinue'; @(Get-CimInstance -ClassName Win32_QuickFixEngineering | ForEach-Object { $d = $null; try { if ($_.InstalledOn) { $d = ([datetime]$_.InstalledOn).ToString('yyyy-MM-dd') } } catch { $d = $null }; [pscustomobject]@{ HotFixID = $_.HotFixID; Description = $_.Description; InstalledOn = $d; InstalledBy = $_.InstalledBy } }) | ConvertTo-Json -Compress",
            ct, timeout: TimeSpan.FromMinutes(2));

    /// <summary>
    /// Both tools are started by full path under the system directory rather than being looked up
    /// on PATH.
    /// </summary>
    public Task<CommandResult> RunWusaAsync(IReadOnlyList<string> args, CancellationToken ct) =>
        _services.Privileged.RunAsync(Path.Combine(Environment.SystemDirectory, "wusa.exe"), args, ct, timeout: RemoveTimeout);

    public Task<CommandResult> RunDismAsync(IReadOnlyList<string> args, CancellationToken ct) =>
        _services.Privileged.RunAsync(Path.Combine(Environment.SystemDirectory, "dism.exe"), args, ct, timeout: RemoveTimeout);

    /// <summary>CBS ve Windows Update yeniden başlatma bayraklarının kayıt defteri anahtarları.</summary>
    public bool RebootPending() =>
        _registry.KeyExists(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
        _registry.KeyExists(RegistryRoot.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
}
