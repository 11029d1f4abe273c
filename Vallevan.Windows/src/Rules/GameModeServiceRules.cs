using Vallevan.Core.GameMode;
using L = Vallevan.Core.Localization.L;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Which services "make games more comfortable" may touch.
/// Only services whose downsides a gamer can understand are candidates, and security/driver
/// services are hard-excluded — in code AND in tests — so no rule or mistake can stop them.
/// Stops are best-effort and reversible: ToggleGameMode records stopped names in GameModeState,
/// and turning the toggle off restarts exactly those.
/// </summary>
public sealed record GameModeServiceCandidate(string Name, string Reason);

/// <summary>
/// Selection is driven by Candidates, not by the snapshots, so an unknown running service can never
/// be chosen.
/// </summary>
public static class GameModeServiceRules
{
    /// <summary>Candidates in preference order — stop as little as possible when a process hint exists elsewhere.</summary>
    public static IReadOnlyList<GameModeServiceCandidate> Candidates =>
    [
        // Diagnostic Policy Service is NOT offered: its own description is "detects and troubleshoots
        // Windows components".
        new("WSearch", L.T("dosyaları arka planda dizinler ve diski kullanır; dururken dosya araması yavaşlar")),
        new("SysMain", L.T("sık kullanılan programları önceden belleğe alır ve arka planda diski kullanır")),
        new("DiagTrack", L.T("Microsoft'a tanılama verisi (telemetri) gönderir")),
    ];

    /// <summary>
    /// Names that must never be stopped — security, networking, audio, display, input, Xbox, the
    /// update stack and core plumbing. Enforced here AND by tests on the lists themselves.
    /// </summary>
    public static readonly IReadOnlySet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "WdNisSvc", "Sense", "SecurityHealthService", "wscsvc", "mpssvc", "BFE", "SgrmBroker",
        // Networking, audio, display, input and Xbox. WinHttpAutoProxySvc is included on purpose —
        // downloads run through it on proxied or auto-configured networks.
        "EventLog", "Dhcp", "Dnscache", "NlaSvc", "nsi", "netprofm", "LanmanWorkstation", "WlanSvc",
        "Wcmsvc", "iphlpsvc", "WinHttpAutoProxySvc", "Netman", "RasMan", "IKEEXT", "PolicyAgent", "WwanSvc", "dot3svc",
        "Audiosrv", "AudioEndpointBuilder", "NVDisplay.ContainerLocalSystem", "AMD External Events Utility",
        "igccservice", "igfxCUIService2.0.0.0", "DisplayEnhancementService", "hidserv", "bthserv", "BthAvctpSvc",
        "TabletInputService", "TextInputManagementService",
        "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc", "GameInputSvc", "BcastDVRUserService",
        // Update stack: wuauserv and the logic around it must never be stopped.
        "wuauserv", "UsoSvc", "BITS", "DoSvc", "TrustedInstaller",
        // Core plumbing.
        "CryptSvc", "RpcSs", "RpcEptMapper", "DcomLaunch", "PlugPlay", "Power", "ProfSvc", "Schedule",
        "SystemEventsBroker", "Themes", "UserManager", "Winmgmt", "LSM", "SamSs", "gpsvc",
    };

    /// <summary>Candidates that are actually registered and currently running (case-insensitive). Protected names never match.</summary>
    public static IReadOnlyList<ServiceSnapshot> Select(IEnumerable<ServiceSnapshot> snapshots)
    {
        // Names compare case-insensitively; taking the first occurrence keeps ToDictionary from
        // throwing on duplicate names (Select runs before anything is stopped).
        var byName = snapshots
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Results follow Candidates order, not snapshot order, keeping the preference order
        // intact.
        var chosen = new List<ServiceSnapshot>();
        foreach (var candidate in Candidates)
        {
            // Checked per candidate at run time, so an edit that adds a protected name to
            // Candidates is dropped here even before tests catch it.
            if (Protected.Contains(candidate.Name))
                continue; // defensive: someone edited Candidates into the kill list
            // Manual-start services are included on purpose too; disabled ones are not, and only
            // running, stoppable services are chosen.
            if (byName.TryGetValue(candidate.Name, out var snapshot)
                && snapshot.Running && snapshot.CanStop && !snapshot.Disabled)
                chosen.Add(snapshot with { Reason = candidate.Reason });
        }
        // An empty list means nothing qualifies; callers then stop nothing.
        return chosen;
    }

    /// <summary>Present candidates, running or not — for informing the user what Game Mode targets on this PC.</summary>
    public static IReadOnlyList<ServiceSnapshot> Describe(IEnumerable<ServiceSnapshot> snapshots)
    {
        // Same first-occurrence, case-insensitive grouping as Select, so both lists name the same
        // snapshot for a duplicated service name.
        var byName = snapshots
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Unlike Select, running state and stoppability are ignored here; only registration and
        // the Protected exclusion filter candidates.
        return Candidates
            .Where(c => !Protected.Contains(c.Name) && byName.ContainsKey(c.Name))
            .Select(c => byName[c.Name] with { Reason = c.Reason })
            .ToList();
    }
}
