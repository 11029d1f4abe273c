/*
 * Keeps a phone-link server in step with the user's settings and the machine's LAN addresses.
 * Watch hooks settings and network-address events, and each event starts ApplyAsync without
 * awaiting it. ApplyAsync and DisposeAsync both run under a one-slot semaphore, so only one caller
 * at a time replaces the server, handler and certificates. Each apply does one of three things:
 * stops the server and reports Off or an error, keeps a matching server that is already listening,
 * or starts a new server on the selected addresses. Every status change goes through SetStatus,
 * which raises StatusChanged, and snapshots from the current handler are passed on as
 * SnapshotReceived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core.Localization;
using Vallevan.Core.Settings;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Telefon bağlantısını uçtan uca sahiplenir: LAN adreslerini izler, ayar ya da
/// ağ değişince sunucuyu o duruma göre kurar ya da söker ve sertifikayla
/// eşleşmeyi kendi içinde halleder.
/// </summary>
public sealed class PhoneLinkService : IAsyncDisposable
{
    /// <summary>
    /// Port kullanıcının ayarından gelir: geçerli 1024–65535 aralığı, değilse
    /// varsayılan.
    /// </summary>
    public static int SanitizePort(int port) => port is >= PhoneLinkProtocol.MinPort and <= PhoneLinkProtocol.MaxPort
        ? port
        : PhoneLinkProtocol.DefaultPort;

    private readonly string _configDir;
    private readonly ISettingsProvider _settings;
    /// <summary>
    /// Called afresh on every apply; defaults to LanInterfaces.Read.
    /// </summary>
    private readonly Func<IReadOnlyList<LanInterface>> _interfaces;
    /// <summary>
    /// When true, the server is allowed loopback and SelectAddresses may fall back to one loopback
    /// IPv4 address.
    /// </summary>
    private readonly bool _allowLoopback;
    /// <summary>Test portu; üretimde null: ayardan gelir.</summary>
    private readonly int? _portOverride;
    /// <summary>
    /// Serialises ApplyAsync and DisposeAsync; StopLockedAsync relies on it being held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private PhoneLinkServer? _server;
    private PhoneLinkHandler? _handler;
    private X509Certificate2? _certificate;
    /// <summary>
    /// Derived from _certificate; both are created lazily on the first successful apply and kept
    /// across restarts until disposal.
    /// </summary>
    private X509Certificate2? _serverCertificate;
    private bool _watching;
    private bool _disposed;

    public PhoneLinkStatus Status { get; private set; } = PhoneLinkStatus.Off;

    public event Action? StatusChanged;
    public event Action<PairedPhone>? SnapshotReceived;

    public PhoneStore Store { get; }
    public PairingSession Pairing { get; }
    public IPhoneLinkFirewall? Firewall { get; }

    /// <summary>Yeni telefon eşleşmesini onaylar. Belirlenmezse böyle bir telefon kabul edilmez.</summary>
    public Func<string, CancellationToken, Task<bool>>? ConfirmPairing { get; set; }

    public PhoneLinkService(
        string configDir, ISettingsProvider settings, PhoneStore store,
        IPhoneLinkFirewall? firewall, TimeProvider? time = null,
        Func<IReadOnlyList<LanInterface>>? interfaces = null,
        bool allowLoopback = false, int? portOverride = null)
    {
        _portOverride = portOverride;
        _configDir = configDir;
        _settings = settings;
        Store = store;
        Firewall = firewall;
        Pairing = new PairingSession(time);
        _interfaces = interfaces ?? LanInterfaces.Read;
        _allowLoopback = allowLoopback;
    }

    public bool IsEnabled => _settings.Current.PhoneLinkEnabled;

    /// <summary>
    /// An override is used as is, even out of range; the setting is sanitised, so a setting of 80
    /// becomes the default port.
    /// </summary>
    public int Port => _portOverride ?? SanitizePort(_settings.Current.PhoneLinkPort);

    public void Watch()
    {
        // Repeated calls do nothing, so handlers are attached once and DisposeAsync knows whether
        // to detach them.
        if (_watching) return;
        _watching = true;
        _settings.Changed += OnSettingsChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    }

    /// <summary>
    /// The returned task is discarded, so an exception escaping ApplyAsync is not observed here;
    /// bursts of events queue on _gate.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e) => _ = ApplyAsync();
    private void OnNetworkChanged(object? sender, EventArgs e) => _ = ApplyAsync();

    /// <summary>Kurar, günceller ya da söker; değişiklik yoksa hiçbir şey yapmaz.</summary>
    public async Task ApplyAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A queued apply that runs after disposal must not restart the server.
            if (_disposed) return;
            if (!IsEnabled)
            {
                await StopLockedAsync().ConfigureAwait(false);
                Pairing.Cancel();
                SetStatus(PhoneLinkStatus.Off);
                return;
            }

            int port = Port;
            IReadOnlyList<IPAddress> addresses = SelectAddresses();
            if (addresses.Count == 0)
            {
                await StopLockedAsync().ConfigureAwait(false);
                // A fingerprint is reported only if an earlier apply already loaded the
                // certificate; none is created while there is nowhere to listen.
                SetStatus(new PhoneLinkStatus(
                    PhoneLinkState.Error, Array.Empty<IPEndPoint>(), port, _certificate is null ? null : PhoneLinkCertificate.Fingerprint(_certificate),
                    L.T("Yerel ağ adresi bulunamadı (Wi-Fi ya da kablolu ev ağı). Bağlanınca kendiliğinden dinlemeye başlar.")));
                return;
            }

            if (_server is not null && Status.State == PhoneLinkState.Listening
                && (Status.Port == port || port == 0)
                && Status.Endpoints.Select(e => e.Address).ToHashSet().SetEquals(addresses))
            {
                return;
            }

            // The old server is stopped before the certificate step, so a certificate failure
            // below leaves nothing listening.
            await StopLockedAsync().ConfigureAwait(false);

            try
            {
                // ??= reuses a certificate from an earlier apply, so the config directory is read
                // only until loading first succeeds.
                _certificate ??= PhoneLinkCertificate.LoadOrCreate(_configDir);
                _serverCertificate ??= PhoneLinkCertificate.ForServer(_certificate);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException)
            {
                // Only file, permission and crypto errors become an Error status; any other
                // exception leaves ApplyAsync, and finally still releases the gate.
                SetStatus(new PhoneLinkStatus(
                    PhoneLinkState.Error, Array.Empty<IPEndPoint>(), port, null,
                    L.T($"Sertifika hazırlanamadı: {ex.Message}")));
                return;
            }
            string fingerprint = PhoneLinkCertificate.Fingerprint(_certificate);

            // A fresh handler per start; OnSnapshot is attached here and detached in
            // StopLockedAsync or on a failed start, so a discarded handler no longer forwards
            // snapshots.
            _handler = new PhoneLinkHandler(Store, Pairing, ConfirmAsync);
            _handler.SnapshotReceived += OnSnapshot;
            var server = new PhoneLinkServer(_handler, _serverCertificate, addresses, port, _allowLoopback);
            try
            {
                server.Start();
            }
            catch (SocketException ex)
            {
                // On a bind failure the handler is unhooked and dropped; the server was never
                // stored in _server.
                _handler.SnapshotReceived -= OnSnapshot;
                _handler = null;
                SetStatus(new PhoneLinkStatus(
                    PhoneLinkState.Error, Array.Empty<IPEndPoint>(), port, fingerprint,
                    ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                        ? L.T($"Port {port} başka bir program tarafından kullanılıyor; Ayarlar'dan başka bir port seçin.")
                        : L.T($"Dinlenemedi: {ex.Message}")));
                return;
            }

            // Stored only after Start succeeds; the server's actual endpoints go into Status,
            // which the next reuse check compares against.
            _server = server;
            SetStatus(new PhoneLinkStatus(PhoneLinkState.Listening, server.Endpoints, port, fingerprint, null));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <returns>QR içeriği ya da dinlenmiyorsa null.</returns>
    public string? StartPairing()
        => Status.State == PhoneLinkState.Listening ? Pairing.Start() : null;

    /// <summary>
    /// Denetim hata verirse durum bilinmiyor olarak döner; dinlemeyi durdurmaz.
    /// </summary>
    public async Task<PhoneFirewallStatus> GetFirewallStatusAsync(CancellationToken ct)
    {
        // With no firewall integration the answer is Unknown rather than an error.
        if (Firewall is null)
            return new PhoneFirewallStatus(FirewallNeed.Unknown, L.T("Bu platformda güvenlik duvarı denetlenmiyor."));
        try
        {
            return await Firewall.GetStatusAsync(Port, Store.FirewallRules, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; every other failure becomes Unknown carrying the
            // exception message.
            return new PhoneFirewallStatus(FirewallNeed.Unknown,
                L.T($"Güvenlik duvarı durumu okunamadı: {ex.Message}"));
        }
    }

    /// <summary>Eklenen kural uygulamanın kendi listesine kaydedilir.</summary>
    public async Task<(PhoneFirewallRule? Rule, string Message)> AddFirewallRuleAsync(CancellationToken ct)
    {
        if (Firewall is null)
            return (null, L.T("Bu platformda desteklenmiyor."));
        // Unlike GetFirewallStatusAsync, exceptions from the firewall are not caught here.
        var (rule, message) = await Firewall.AddRuleAsync(Port, ct).ConfigureAwait(false);
        // Only a created rule is recorded; Store.FirewallRules is what GetFirewallStatusAsync
        // later passes to the firewall.
        if (rule is not null) Store.AddFirewallRule(rule);
        return (rule, message);
    }

    private IReadOnlyList<IPAddress> SelectAddresses()
    {
        IReadOnlyList<LanInterface> interfaces = _interfaces();
        IReadOnlyList<IPAddress> addresses = LanAddressRules.SelectBindAddresses(interfaces);
        // When LanAddressRules yields no address and loopback is not allowed, the empty list makes
        // ApplyAsync report an error.
        if (addresses.Count > 0 || !_allowLoopback) return addresses;
        // O da yoksa döngüsel: sıfıra inilmesin; kullanıcı iki tarafı da aynı
        // makinede denerken çalışmalı.
        var loopback = new List<IPAddress>();
        // Takes at most one loopback IPv4 address from an interface that is up, such as 127.0.0.1.
        loopback.AddRange(interfaces
            .Where(i => i.IsUp && i.IsLoopback)
            .SelectMany(i => i.IPv4Addresses)
            .Where(IPAddress.IsLoopback)
            .Take(1));
        return loopback;
    }

    private async Task<bool> ConfirmAsync(string phoneName, CancellationToken ct)
    {
        // Read once into a local so a concurrent reassignment cannot null it between the check and
        // the call; with no callback the new phone is rejected.
        Func<string, CancellationToken, Task<bool>>? confirm = ConfirmPairing;
        return confirm is not null && await confirm(phoneName, ct).ConfigureAwait(false);
    }

    private void OnSnapshot(PairedPhone phone) => SnapshotReceived?.Invoke(phone);

    private async Task StopLockedAsync()
    {
        // Does nothing when no server is running; the caller must hold _gate.
        if (_server is null) return;
        await _server.DisposeAsync().ConfigureAwait(false);
        _server = null;
        if (_handler is not null) _handler.SnapshotReceived -= OnSnapshot;
        _handler = null;
    }

    private void SetStatus(PhoneLinkStatus status)
    {
        Status = status;
        // Raised on every call, even when the status is unchanged, on the thread running
        // ApplyAsync while the gate is held.
        StatusChanged?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second dispose returns early; the gate stays usable, so a later ApplyAsync still
            // acquires it and exits on _disposed.
            if (_disposed) return;
            _disposed = true;
            if (_watching)
            {
                _settings.Changed -= OnSettingsChanged;
                NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            }
            await StopLockedAsync().ConfigureAwait(false);
            // The server certificate is disposed separately only when it is a different object
            // from the base one, so a shared instance is disposed once.
            if (!ReferenceEquals(_serverCertificate, _certificate)) _serverCertificate?.Dispose();
            _certificate?.Dispose();
        }
        finally
        {
            _gate.Release();
        }
    }
}
