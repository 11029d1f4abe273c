/*
 * Builds a LanSnapshot of the Linux host's network state from nmcli and ip output and from /sys,
 * /proc and /etc/passwd reads. ReadAsync starts the available commands under the C locale
 * alongside a thread-pool socket scan. It then derives the Wi-Fi link, the VPN status, a default
 * gateway chosen with the VPN devices in view, and listening services mapped to processes and
 * users. A failed source leaves its field null or empty, and where the code records one, a message
 * goes into WifiUnreadable, ListenersUnreadable or Notes.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Vallevan.Core.Localization;
using Vallevan.Core.Network;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux.Network;

/// <summary>
/// nmcli ve ip çıktıları ile /sys, /proc ve /etc/passwd okumalarından LanSnapshot üretir.
///
/// Çökmez ilkesi: komutlar yoksa ya da başarısız olursa ilgili alan boş kalır,
/// okunamayan kısımlar WifiUnreadable / ListenersUnreadable / Notes alanlarına yazılır.
/// </summary>
public sealed class LinuxLanEnvironment : ILanEnvironment
{
    private readonly CommandRunner _commands;

    /// <summary>
    /// Per-command limit that Run passes to every RunAsync call.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// nmcli/ip C yerel ayarıyla çalıştırılır ki çevrilmiş çıktı ayrıştırıcıları bozmasın.
    /// </summary>
    private static readonly Dictionary<string, string> CLocale = new() { ["LC_ALL"] = "C" };

    public LinuxLanEnvironment(CommandRunner commands)
        => _commands = commands;

    public async Task<LanSnapshot> ReadAsync(CancellationToken ct)
    {
        List<string> notes = new();
        // Availability is checked once; a missing tool becomes an already completed null result,
        // so the awaits and Success checks below need no separate branch.
        var hasNmcli = CommandRunner.IsAvailable("nmcli");
        var hasIp = CommandRunner.IsAvailable("ip");

        // Komutlar ve soket taraması birbirinden bağımsız olarak aynı anda başlatılır.
        var wifiTask = hasNmcli
            ? Run("nmcli", new[] { "-t", "-f", "ACTIVE,SSID,SECURITY,WPA-FLAGS,RSN-FLAGS", "dev", "wifi", "list", "--rescan", "no" }, ct)
            : Task.FromResult<CommandResult?>(null);

        var vpnTask = hasNmcli
            ? Run("nmcli", new[] { "-t", "-f", "TYPE,DEVICE", "connection", "show", "--active" }, ct)
            : Task.FromResult<CommandResult?>(null);

        var routeTask = hasIp
            ? Run("ip", new[] { "-4", "route", "show", "default" }, ct)
            : Task.FromResult<CommandResult?>(null);

        // The device the kernel would use to reach this address decides later whether outgoing
        // traffic currently leaves through a VPN.
        var routeGetTask = hasIp
            ? Run("ip", new[] { "-4", "route", "get", "1.1.1.1" }, ct)
            : Task.FromResult<CommandResult?>(null);

        // ReadListeners does blocking file I/O, so it runs on the thread pool; it is left out of
        // WhenAll and awaited last, overlapping with the parsing below.
        var socketsTask = Task.Run(ReadListeners, ct);

        await Task.WhenAll(wifiTask, vpnTask, routeTask, routeGetTask).ConfigureAwait(false);

        WifiLink? wifi = null;
        string? wifiUnreadable = null;
        // WhenAll has already finished, so each of these awaits returns at once.
        var wifiResult = await wifiTask.ConfigureAwait(false);
        if (wifiResult is { Success: true })
        {
            wifi = LinuxLanParsers.ParseActiveWifi(wifiResult.StdOut);
        }
        else
        {
            // A message is set only when a wireless interface is up; a wired-only host gets
            // neither a link nor a message, and a successful nmcli run that parses to no link also
            // gets none.
            var wlan = WirelessInterfaceUp();
            if (wlan is not null)
            {
                // The null-conditional is needed because Run's result is nullable even when nmcli
                // exists.
                wifiUnreadable = hasNmcli
                    ? L.T($"{wlan} Wi-Fi arabirimi açık ama NetworkManager güvenlik türünü bildirmedi ({wifiResult?.ErrorSummary}).")
                    : L.T($"{wlan} Wi-Fi arabirimi açık ama güvenlik türü okunamadı: NetworkManager (nmcli) yok.");
            }
        }

        var vpnResult = await vpnTask.ConfigureAwait(false);
        IReadOnlyList<(string type, string device)> vpnConns =
            vpnResult is { Success: true } ? LinuxLanParsers.ParseActiveConnections(vpnResult.StdOut) : Array.Empty<(string, string)>();

        // Aktif VPN: hem VPN bağlantı tipi (nmcli) hem de arayüz adından (tun0/wg0/…) tespit.
        var vpnDevices = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (type, device) in vpnConns)
        {
            // An empty device or "--" means the connection is bound to no device, so there is
            // nothing to add.
            if (LinuxLanParsers.IsVpnConnectionType(type) && device is not ("" or "--"))
            {
                vpnDevices.Add(device);
            }
        }
        // Name-based detection also catches tunnels that nmcli does not list, such as a tun0 it
        // does not manage.
        foreach (var iface in InterfacesUp())
        {
            if (LinuxLanParsers.IsVpnInterfaceName(iface))
            {
                vpnDevices.Add(iface);
            }
        }
        // An exact "vpn" type counts even without a device, so VPN can be reported active while
        // vpnDevices is empty.
        bool vpnBySystem = vpnConns.Any(x => x.type == "vpn");

        var getResult = await routeGetTask.ConfigureAwait(false);
        string? routeGetResult = getResult is { Success: true } ? LocalSubnet.ParseDefaultInterface(getResult.StdOut) : null;

        VpnStatus vpn = VpnStatus.None;
        if (vpnDevices.Count > 0 || vpnBySystem)
        {
            // Tri-state: null means unknown because route get failed; true when the route device
            // is a known VPN device or has a VPN-like name.
            bool? throughVpn = routeGetResult is null
                ? null
                : vpnDevices.Contains(routeGetResult) || LinuxLanParsers.IsVpnInterfaceName(routeGetResult);
            // With traffic through the VPN, the route device is named; otherwise the ordinal-first
            // VPN device is used, e.g. {"wg0","tun0"} gives "tun0". This is null when only
            // vpnBySystem fired.
            string? vpnIface = throughVpn == true ? routeGetResult : vpnDevices.OrderBy(d => d, StringComparer.Ordinal).FirstOrDefault();
            vpn = new VpnStatus(true, throughVpn, vpnIface);
        }

        LanGateway? gateway = null;
        IReadOnlyList<IPAddress> lanAddresses = Array.Empty<IPAddress>();
        var routeResult = await routeTask.ConfigureAwait(false);
        if (routeResult is { Success: true })
        {
            var routes = LinuxLanParsers.ParseDefaultRoutes(routeResult.StdOut);
            // SelectGateway is given the VPN device set along with the parsed default routes.
            var via = LinuxLanParsers.SelectGateway(routes, vpnDevices);
            if (via is not null && via.Via is not null)
            {
                // Ağ geçidi kimliği yalnızca varsayılan rotanın taşıyan arayüzünden okunur;
                // başka arayüzdeki adresle karıştırılmaz. Sıra: rota satırındaki "src" →
                // arayüzün kendi IPv4'ü.
                lanAddresses = InterfaceAddresses(via.Device);
                var source = via.Source
                    ?? lanAddresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                gateway = new LanGateway(via.Via, via.Device, source);
            }
        }
        else if (!hasIp)
        {
            notes.Add(L.T("ip komutu yok; ağ geçidi okunamadı."));
        }

        string? listenerUnreadable = null;
        IReadOnlyList<ListeningService> listeners = Array.Empty<ListeningService>();
        // A scan error discards the list, so Listeners is empty whenever ListenersUnreadable is
        // set.
        var (listeningEntries, socketEngineError) = await socketsTask.ConfigureAwait(false);
        if (socketEngineError is not null)
        {
            listenerUnreadable = socketEngineError;
        }
        else
        {
            listeners = listeningEntries;
        }

        return new LanSnapshot
        {
            Wifi = wifi,
            WifiUnreadable = wifiUnreadable,
            Vpn = vpn,
            Gateway = gateway,
            LanAddresses = lanAddresses,
            Listeners = listeners,
            ListenersUnreadable = listenerUnreadable,
            Notes = notes
        };
    }

    /// <summary>
    /// Every command shares the same timeout and C locale; the remaining RunAsync arguments are
    /// passed as null.
    /// </summary>
    private async Task<CommandResult?> Run(string file, string[] args, CancellationToken ct)
        => await _commands.RunAsync(file, args, ct, CommandTimeout, null, CLocale, null).ConfigureAwait(false);

    /// <summary>
    /// Yields each interface whose operstate is anything other than "down", so states such as
    /// "unknown" count as up. The listing is copied into an array first because C# forbids yield
    /// inside a try that has a catch; a listing error ends the sequence empty.
    /// </summary>
    private static IEnumerable<string> InterfacesUp()
    {
        string[] names;
        try
        {
            names = Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).OfType<string>().ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }
        foreach (var name in names)
        {
            if (ProcFs.ReadTrimmed($"/sys/class/net/{name}/operstate") != "down")
            {
                yield return name;
            }
        }
    }

    /// <summary>
    /// Stricter than InterfacesUp: it needs a wireless subdirectory and operstate exactly "up", and
    /// returns the first match in directory order.
    /// </summary>
    private static string? WirelessInterfaceUp()
        => InterfacesUp().FirstOrDefault(name =>
            Directory.Exists($"/sys/class/net/{name}/wireless")
            && ProcFs.ReadTrimmed($"/sys/class/net/{name}/operstate") == "up");

    /// <summary>
    /// Matches the exact interface name; an unknown name gives an empty list. IPv6 addresses are
    /// included, which is why the caller filters for InterNetwork.
    /// </summary>
    private static IReadOnlyList<IPAddress> InterfaceAddresses(string name)
    {
        try
        {
            var iface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
            return iface?.GetIPProperties().UnicastAddresses.Select(u => u.Address).ToList() ?? new List<IPAddress>();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>
    /// /proc/net soket tabloları ile süreç eşlemesi. Soket inode'u → pid + süreç adı
    /// köprüsü /proc/&lt;pid&gt;/fd taramasıyla kurulur.
    /// Geri dönüş: (dinleyiciler, okuma hatası).
    /// </summary>
    public static (IReadOnlyList<ListeningService> Listeners, string? EngineError) ReadListeners()
    {
        // IPv4 and IPv6 tables are merged under the same "tcp" or "udp" label.
        var entries = new List<SocketEntry>();
        foreach (var (file, protocol) in new[] { ("tcp", "tcp"), ("tcp6", "tcp"), ("udp", "udp"), ("udp6", "udp") })
        {
            entries.AddRange(ListeningSockets.ParseEntries(ProcFs.ReadText($"/proc/net/{file}") ?? "", protocol));
        }

        // An empty combined list is reported as an error, whether the files were unreadable or
        // simply parsed to nothing.
        if (entries.Count == 0)
        {
            return (Array.Empty<ListeningService>(), L.T("/proc/net okunamadı."));
        }

        // Inode 0 is excluded, so such entries are never matched to a process.
        var inodes = entries.Select(e => e.Inode).Where(i => i > 0).ToHashSet();
        var inodeToProcess = new Dictionary<long, (int pid, string name)>();

        // Only numeric directories are processes; fd links that cannot be read are skipped,
        // leaving those sockets without an owner.
        foreach (var dir in SafeDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid))
            {
                continue;
            }

            string? name = null;
            foreach (var fd in SafeEntries($"{dir}/fd"))
            {
                string? target;
                try { target = new FileInfo(fd).LinkTarget; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                var inode = LinuxLanParsers.SocketInode(target);
                if (inode is not long index || !inodes.Contains(index))
                {
                    continue;
                }

                // The name is looked up at most once per pid and only for a pid that owns a wanted
                // socket; the pid text is the fallback.
                name ??= ProcessName(dir) ?? pid.ToString(CultureInfo.InvariantCulture);
                // TryAdd keeps the first owner found, so a socket shared by several processes goes
                // to whichever /proc entry came first.
                inodeToProcess.TryAdd(index, (pid, name));
            }
        }

        IReadOnlyDictionary<int, string> users = LinuxLanParsers.ParsePasswd(ProcFs.ReadText("/etc/passwd") ?? "");
        return (LinuxLanParsers.Listeners(entries, inodeToProcess, users), null);
    }

    /// <summary>
    /// Tries the exe link's file name, with a " (deleted)" suffix stripped, then the first
    /// NUL-separated cmdline argument, then comm; e.g. "/usr/bin/python3 (deleted)" gives
    /// "python3".
    /// </summary>
    private static string? ProcessName(string dir)
    {
        try
        {
            var exe = new FileInfo($"{dir}/exe").LinkTarget;
            if (exe is { Length: > 0 })
            {
                return Path.GetFileName(exe.Replace(" (deleted)", ""));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // cmdline ile devam
        }

        var command = ProcFs.ReadText($"{dir}/cmdline")?.Split('\0', 2)[0];
        return string.IsNullOrEmpty(command) ? ProcFs.ReadTrimmed($"{dir}/comm") : Path.GetFileName(command);
    }

    /// <summary>
    /// Returns an empty list on I/O or permission errors so the process scan continues.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Same fallback as SafeDirectories, for a process's fd entries.
    /// </summary>
    private static IEnumerable<string> SafeEntries(string path)
    {
        try { return Directory.GetFileSystemEntries(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
