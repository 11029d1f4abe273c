/*
 * Runs a TLS-wrapped server that reads one HTTP request per connection, accepting connections only
 * on the addresses it was given. The constructor checks those addresses; Start binds one listener
 * per address and starts an accept loop for each. Each loop admits a client only if a semaphore
 * slot is free, otherwise it closes the client at once. Admitted clients are served on the thread
 * pool: peer check, TLS handshake and request read under one timeout, the handler call, then the
 * response write under a second timeout. DisposeAsync cancels the shared token, stops the
 * listeners and awaits the accept loops.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Vallevan.Core.PhoneLink;

public sealed class PhoneLinkServer : IAsyncDisposable
{
    private readonly PhoneLinkHandler _handler;
    private readonly X509Certificate2 _certificate;
    private readonly IReadOnlyList<IPAddress> _addresses;
    private readonly int _port;
    private readonly bool _allowLoopback;
    private readonly List<TcpListener> _listeners = [];
    private readonly List<Task> _loops = [];
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts full and is capped at the same count, so Wait(0) fails exactly when
    /// MaxConcurrentConnections clients are being served.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(PhoneLinkProtocol.MaxConcurrentConnections, PhoneLinkProtocol.MaxConcurrentConnections);
    /// <summary>
    /// Changed only through Interlocked and read through Volatile.Read, since client tasks update
    /// it from pool threads.
    /// </summary>
    private int _active;

    public IReadOnlyList<IPEndPoint> Endpoints { get; private set; } = [];

    /// <param name="port">0 ⇒ rastgele boş bir port. Sabitse ve meşgulse Start fırlatır.</param>
    public PhoneLinkServer(PhoneLinkHandler handler, X509Certificate2 certificate, IReadOnlyList<IPAddress> addresses, int port, bool allowLoopback = false)
    {
        if (addresses.Count == 0)
            throw new ArgumentException("Dinlenecek adres yok.", nameof(addresses));
        foreach (var a in addresses)
        {
            // Wildcard addresses are rejected with their own message, so each listener is bound to
            // one concrete interface.
            if (a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any))
                throw new ArgumentException("Tüm arayüzlerde dinlenmez.", nameof(addresses));
            // A loopback address passes only when allowLoopback is true; every other address must
            // satisfy IsPrivateIPv4.
            if (!LanAddressRules.IsPrivateIPv4(a) && !(allowLoopback && IPAddress.IsLoopback(a)))
                throw new ArgumentException($"Yerel ağ adresi değil: {a}", nameof(addresses));
        }
        _handler = handler;
        _certificate = certificate;
        _addresses = addresses;
        _port = port;
        _allowLoopback = allowLoopback;
    }

    public int ActiveConnections => Volatile.Read(ref _active);

    /// <summary>Dinlemeye başlar; tüm adresler aynı porttadır (0 → rastgele).</summary>
    public void Start()
    {
        try
        {
            foreach (var addr in _addresses)
            {
                var listener = new TcpListener(addr, _port);
                // Başka bir soketin aynı adres/portu paylaşmasını engeller.
                if (OperatingSystem.IsWindows())
                    listener.ExclusiveAddressUse = true;
                // Backlog 16 caps how many finished handshakes can wait for AcceptTcpClientAsync.
                listener.Start(backlog: 16);
                _listeners.Add(listener);
            }
        }
        catch
        {
            // If binding any address fails, listeners already started are stopped before
            // rethrowing, so Start leaves nothing bound.
            foreach (var l in _listeners) l.Stop();
            _listeners.Clear();
            throw;
        }

        // Read back from the bound sockets, so when _port is 0 this holds the ports the OS
        // actually assigned.
        Endpoints = [.. _listeners.Select(l => (IPEndPoint)l.LocalEndpoint)];

        foreach (var listener in _listeners)
            _loops.Add(AcceptLoopAsync(listener, _cts.Token));
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation, a disposed listener, or a socket error after cancellation ends the
                // loop; any other SocketException only skips that accept.
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (ct.IsCancellationRequested) { break; }
            catch (SocketException)
            {
                // ECONNABORTED vb.: tek bir bağlantı hatası dinlemeyi öldürmemeli.
                continue;
            }

            // Havuz dolu: isteği bekletmek yerine reddet.
            if (!_slots.Wait(0))
            {
                // The semaphore is probed with a zero timeout, so a full server closes the new
                // socket instead of queueing it.
                client.Dispose();
                continue;
            }
            Interlocked.Increment(ref _active);

            // CancellationToken.None makes sure the task always runs, so its finally always
            // disposes the client and returns the slot, even after shutdown begins.
            _ = Task.Run(async () =>
            {
                try { await HandleClientAsync(client, ct).ConfigureAwait(false); }
                finally
                {
                    client.Dispose();
                    Interlocked.Decrement(ref _active);
                    _slots.Release();
                }
            }, CancellationToken.None);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken serverCt)
    {
        // Returning here still reaches the caller's finally, which closes the socket and frees the
        // slot.
        if (client.Client.RemoteEndPoint is not IPEndPoint remote
            || !LanAddressRules.IsAllowedPeer(remote.Address, _allowLoopback))
            return;

        client.NoDelay = true;
        try
        {
            await using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);

            HttpReadResult read;
            HttpResponse response;
            // One linked source covers both the handshake and the request read, so ReadTimeout
            // bounds their total time, and server shutdown cancels either.
            using (var readCt = CancellationTokenSource.CreateLinkedTokenSource(serverCt))
            {
                readCt.CancelAfter(PhoneLinkProtocol.ReadTimeout);

                // Yalnız sunucu yetkilendirmesi: istemci sertifikasını hiç istemiyoruz.
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    // TLS 1.2 alt sınırdır.
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    ClientCertificateRequired = false,
                    // Yerel ağ: iptal denetimi yapılmaz.
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    AllowRenegotiation = false,
                }, readCt.Token).ConfigureAwait(false);

                read = await HttpRequestReader.ReadAsync(ssl, readCt.Token).ConfigureAwait(false);
            }

            if (read.Request is null)
            {
                // A malformed request still gets an error response over the established TLS
                // stream.
                response = HttpResponse.Error(read.Status, "istek", read.Error ?? "Geçersiz istek.");
            }
            else
            {
                // The handler gets only the server token, so no timeout limits its run time.
                response = await _handler.HandleAsync(read.Request, serverCt).ConfigureAwait(false);
            }

            using var writeCt = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            // The write gets a fresh timeout source because the read one has already been
            // disposed, and its time may have been partly used.
            writeCt.CancelAfter(PhoneLinkProtocol.ReadTimeout);
            await ssl.WriteAsync(response.ToBytes(), writeCt.Token).ConfigureAwait(false);
            await ssl.FlushAsync(writeCt.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException
                                         or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Bozuk ya da kopan istemci: sessizce düşür.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once because the token is already cancelled.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        // Stopping the listeners makes pending accepts throw, which lets each loop exit.
        foreach (var l in _listeners) l.Stop();
        try { await Task.WhenAll(_loops).ConfigureAwait(false); } catch { /* kabul döngüsü iptal */ }
        _listeners.Clear();
    }
}
