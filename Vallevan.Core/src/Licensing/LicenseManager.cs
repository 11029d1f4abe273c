using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vallevan.Core.Platform;
using Microsoft.Win32;

namespace Vallevan.Core.Licensing;

/// <summary>
/// Licence state of the product. Tokens come signed from the licence server and
/// are checked offline against a built-in public key. Every server call carries
/// <see cref="ProductId"/> and the device id.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Licence server. The same <c>ProductId</c> is sent from
    /// Windows and Linux.</summary>
    public const string ServerUrl = "https://lisans.example";
    public const string ProductId = "vallevan";
    /// <summary>Price text for display.</summary>
    public const string PriceText = "249,99 TL / yıl";
    public const string SiteUrl   = "https://vallevan.example";
    /// <summary>Trial length. Server-side; the client doesn't enforce that.</summary>
    public const int    TrialDays = 7;

    /// <summary>Grace after the subscription end, to bridge delays of the payment provider.</summary>
    private static readonly TimeSpan PaymentGrace = TimeSpan.FromDays(3);
    /// <summary>Tolerance for small clock differences when detecting a clock set back.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);
    /// <summary>How long a fetched token is used before the server is asked again.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(12);

    /// <summary>Public P-256 key the server's tokens are verified with.</summary>
    private static readonly ECParameters PublicKey = new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
            X = Base64Url("pqqTPvXlRkSRqVeIakX8iyluTu2qQwKlZP5H--fpKOM"),
            Y = Base64Url("4oMW5qbJcIqwFWhQRySk77PnViQyXzx95q1DVS2DHHc"),
        },
    };

    /// <summary>Fires when the state changes (for the UI).</summary>
    public event Action<LicenseState>? Changed;
    public LicenseState State { get; private set; } = LicenseState.Loading;
    public string? AccountEmail =>
        _stored.Session is null ? null : _stored.AccountEmail;
    public bool SignedIn => _stored.Session is not null;

    private readonly string _file;
    private readonly object _gate = new();
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string> _deviceId;
    private readonly string _server;
    private readonly ECParameters _key;
    private Stored _stored = new();
    private LicensePayload? _payload;

    public LicenseManager(AppPaths paths, HttpClient? http = null,
        Func<DateTimeOffset>? now = null, Func<string>? deviceId = null,
        string? server = null, ECParameters? publicKey = null)
    {
        _file = Path.Combine(paths.ConfigDir, "lisans.json");
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _server = server ?? ServerUrl;
        _key = publicKey ?? PublicKey;
        _deviceId = deviceId ?? (() => MachineDeviceId(paths));
    }

    // ─── Pure state machine ───

    /// <summary>Evaluates a verified token locally. <paramref name="p"/>
    /// <c>null</c> = no or unverifiable token; <paramref name="lastSeenMs"/> =
    /// the latest clock this device has seen (clock set back detection).</summary>
    public static LicenseState Evaluate(LicensePayload? p, DateTimeOffset now, long lastSeenMs)
    {
        if (p is null) return new(LicenseKind.Locked, 0, null, LockReason.NeedsInternet);
        var t = now.ToUnixTimeMilliseconds();
        // Clock behind the last seen time or the token's issue time → set back.
        // Tolerate small offsets of NTP/network latency.
        var tol = (long)ClockTolerance.TotalMilliseconds;
        // The tolerance applies to both checks: with a 10-minute tolerance, a clock 9 minutes
        // behind LastSeen still evaluates normally, while 11 minutes behind locks.
        if (t < lastSeenMs - tol || t < p.IssuedAt - tol)
            return new(LicenseKind.Locked, 0, null, LockReason.ClockSetBack);
        // Subscription: valid until the token expires and within grace after the subscription end.
        var grace = (long)PaymentGrace.TotalMilliseconds;
        // Both limits must hold: a token that outlives the subscription grants nothing past
        // SubscriptionEnd plus 3 days, and an expired token grants nothing even inside the grace.
        if (p.Status == "abone" && t < p.Expires && t < p.SubscriptionEnd + grace)
            return new(LicenseKind.Subscriber, 0,
                DateTimeOffset.FromUnixTimeMilliseconds(p.SubscriptionEnd), LockReason.None);
        // Trial: valid until the trial end and the token expiry.
        if (p.Status == "deneme" && t < p.TrialEnd && t < p.Expires)
        {
            // Remaining trial days round up and never fall below 1: 36 hours left gives 2, and 5
            // minutes left gives 1, so the UI never shows 0 while the trial is still allowed.
            var days = Math.Max(1, (int)Math.Ceiling((p.TrialEnd - t) / 86_400_000.0));
            return new(LicenseKind.Trial, days,
                DateTimeOffset.FromUnixTimeMilliseconds(p.TrialEnd), LockReason.None);
        }
        if (p.Status == "abone")
            return new(LicenseKind.Locked, 0, null,
                t >= p.Expires && t < p.SubscriptionEnd + grace ? LockReason.NeedsInternet : LockReason.SubscriptionEnded);
        return new(LicenseKind.Locked, 0, null, LockReason.TrialEnded);
    }

    /// <summary>Token is <c>header.payload.signature</c> (ES256 over the first two parts).
    /// Returns <c>null</c> unless the signature verifies.</summary>
    public static LicensePayload? VerifyToken(string token, ECParameters publicKey)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            using var ecdsa = ECDsa.Create(publicKey);
            // Only the exact ASCII text "header.payload" is signed, so the payload bytes checked
            // here are the same ones deserialized below; the signature must be the raw 64-byte
            // r||s form, not DER.
            var ok = ecdsa.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"),
                Base64Url(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // Any malformed part, bad key or JSON error lands in the catch below, so callers only
            // ever see a payload or null.
            return ok ? JsonSerializer.Deserialize<LicensePayload>(Base64Url(parts[1])) : null;
        }
        catch { return null; }
    }

    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: a length of 43 gets one '=', 42 gets two, and
        // a multiple of 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ─── Local storage ───

    private void LoadFile()
    {
        try { _stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file)) ?? new(); }
        catch { _stored = new(); }
    }
    private void SaveFile()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            // Writing to a temporary file and then moving it over the real one means a crash
            // mid-write leaves the previous file intact rather than a truncated one.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stored));
            File.Move(tmp, _file, overwrite: true); }
        catch { /* best-effort */ }
    }

    private void EvaluateLocal()
    {
        LicenseState s;
        lock (_gate)
        {
            _payload = _stored.Token is { } t ? VerifyToken(t, _key) : null;
            var now = _now();
            s = Evaluate(_payload, now, _stored.LastSeen);
            // Don't record the clock while it is set back.
            if (s.Reason != LockReason.ClockSetBack)
            {
                // LastSeen only moves forward, so a single later run with a clock set back cannot
                // lower the reference time.
                _stored.LastSeen = Math.Max(_stored.LastSeen, now.ToUnixTimeMilliseconds());
                SaveFile();
            }
            State = s;
        }
        // The handler is raised outside the lock so UI code that reads State or calls back into
        // this class cannot deadlock on _gate.
        Changed?.Invoke(State);   // outside the lock
    }

    /// <summary>Offline: verifies the stored token's signature and the clock.
    /// Without a token the state is locked, needing internet.</summary>
    public LicenseState LoadOffline() { LoadFile(); EvaluateLocal(); return State; }

    /// <summary>Startup: offline first; asks the server when there is no token, the last
    /// fetch is older than the refresh interval, or the state is not allowed. If the server
    /// can't be reached, the offline state stays.</summary>
    public async Task<LicenseState> StartAsync(CancellationToken ct = default)
    {
        LoadOffline();
        var stale = _payload is null ||
                    _now().ToUnixTimeMilliseconds() - _stored.FetchedAt > RefreshInterval.TotalMilliseconds ||
                    !State.IsAllowed;   // always check again when locked (grace edge)
        if (stale)
            try { await RefreshAsync(ct); }
            catch { /* offline: keep token-based state; no silent bypass */ }
        return State;
    }

    // ─── Server calls + response parsing ───

    private async Task<Reply> PostAsync(string path, IDictionary<string, object?>? extra,
                                        CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["urun"] = ProductId, ["cihaz"] = _deviceId(),
            ["platform"] = OperatingSystem.IsWindows() ? "win32" : "linux",
        };
        // The session is sent only to the status and purchase endpoints; sign-in calls go without
        // it.
        if (_stored.Session is not null && path is "/v1/durum" or "/v1/satin-alma/play")
            body["oturum"] = _stored.Session;
        if (extra is not null)
            foreach (var kv in extra) body[kv.Key] = kv.Value;

        using var resp = await _http.PostAsJsonAsync(_server + path, body, ct);
        // The body is parsed before the status check so an error reply's "hata" text can become
        // the exception message.
        var json = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("hata", out var h)
                ? h.GetString() ?? ""
                : $"sunucu {(int)resp.StatusCode}";
            throw new LicenseException(msg, (int)resp.StatusCode);
        }
        var account = json.TryGetProperty("hesap", out var hz)
                      && hz.ValueKind == JsonValueKind.Object;
        return new Reply(
            str("jeton"), str("oturum"),
            account && hz.TryGetProperty("eposta", out var em) && em.ValueKind == JsonValueKind.String
                ? em.GetString() : null,
            account,
            json.TryGetProperty("bekliyor", out var b) && b.ValueKind == JsonValueKind.True,
            str("kod"), str("url"),
            json.TryGetProperty("sure", out var su) && su.TryGetInt32(out var suv) ? suv : 600);

        string? str(string n) => json.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    }

    private void Accept(Reply r)
    {
        // Trust only server-signed tokens; plain HTTP is not enough.
        if (r.Token is null || VerifyToken(r.Token, _key) is null)
            throw new LicenseException("sunucu yanıtı doğrulanamadı", 0);
        lock (_gate)
        {
            _stored.Token = r.Token;
            if (r.Session is not null) _stored.Session = r.Session;
            // A reply without an account object clears the session and email even if a session
            // string came back alongside it.
            if (!r.HasAccount)                  // No account: session ended or deleted on the server.
            {
                _stored.Session = null;
                _stored.AccountEmail = null;
            }
            else if (r.Email is not null) _stored.AccountEmail = r.Email;
            var now = _now().ToUnixTimeMilliseconds();
            _stored.FetchedAt = now;
            // A server fetch resets LastSeen to the current clock, so it may also move backwards
            // here; a verified server reply is the point the clock is rechecked from.
            _stored.LastSeen = now;
            SaveFile();
        }
        EvaluateLocal();
    }

    /// <summary>Asks the server now and accepts its token.
    /// Throws (server error, unverifiable token) without changing the state.</summary>
    public async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
    {
        Accept(await PostAsync("/v1/durum", null, ct));
        return State;
    }

    // ─── Sign-in ───

    /// <summary>Device sign-in: the server returns a code and URL, <paramref name="openPage"/>
    /// opens the URL (browser), then polls until the server stops waiting. Timeout →
    /// <see cref="LicenseException"/>.</summary>
    public async Task<LicenseState> SignInAsync(Action<string> openPage, CancellationToken ct = default,
        TimeSpan? pollEvery = null)
    {
        var start = await PostAsync("/v1/giris/baslat", null, ct);
        if (start.Code is null || start.Url is null)
            throw new LicenseException("sunucu yanıtı eksik", 0);
        openPage(start.Url);
        var until = _now().AddSeconds(start.Seconds);
        var every = pollEvery ?? TimeSpan.FromSeconds(2);
        // The deadline is measured with the injected clock, so tests can end the loop without
        // waiting in real time.
        while (_now() < until)
        {
            await Task.Delay(every, ct);
            Reply r;
            try { r = await PostAsync("/v1/giris/bekle", new Dictionary<string, object?> { ["kod"] = start.Code }, ct); }
            catch (LicenseException e) when (e.Code is >= 400 and < 500)
            { throw; }                                 // "wrong code" etc. — permanent.
            catch (HttpRequestException) { continue; } // network error: ask again
            if (!r.Waiting) { Accept(r); return State; }
        }
        throw new LicenseException("Giriş süresi doldu. Yeniden deneyin.", 0);
    }

    /// <summary>Forgets the account on this device. It does not cancel the subscription.
    /// Offline, the state is evaluated again from the local token.</summary>
    public async Task<LicenseState> SignOutAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The session is cleared locally first, so sign-out takes effect even when the server
            // cannot be reached.
            _stored.Session = null;
            _stored.AccountEmail = null;
            SaveFile();
        }
        // On success the new token reflects the device without an account; on failure the local
        // token is evaluated again.
        try { await RefreshAsync(ct); }                // server token now without session
        catch { EvaluateLocal(); }                     // offline: local state
        return State;
    }

    /// <summary>Stable device id: machine-id/MachineGuid, hashed so the hardware id is not shared.
    /// If it can't be read, a random id is generated and saved once in the config folder.</summary>
    public static string MachineDeviceId(AppPaths paths)
    {
        string? hw = null;
        try
        {
            if (OperatingSystem.IsLinux())
                foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(p) && File.ReadAllText(p).Trim() is { Length: > 0 } m)
                    { hw = m; break; }
            if (hw is null && OperatingSystem.IsWindows())
                hw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                                       "MachineGuid", null) as string;
        }
        catch { /* silently */ }

        if (string.IsNullOrWhiteSpace(hw))
        {
            var f = Path.Combine(paths.ConfigDir, "cihaz-kimligi");
            try { hw = File.ReadAllText(f).Trim(); } catch { }
            if (string.IsNullOrWhiteSpace(hw))
            {
                // A random fallback id is written once and read back on later runs, so the device
                // id stays stable without a hardware id.
                hw = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                try { Directory.CreateDirectory(paths.ConfigDir); File.WriteAllText(f, hw); }
                catch { /* transient without disk: return generated one */ }
            }
        }
        // Prefixing before hashing keeps the value sent to the server different from a plain hash
        // of the machine id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("vallevan|" + hw))).ToLowerInvariant();
    }

    private sealed class Stored
    {
        /// <summary>Server-signed token for this device.</summary>
        public string? Token { get; set; }
        public string? Session { get; set; }
        /// <summary>Display only; the server reports it on sign-in.</summary>
        public string? AccountEmail { get; set; }
        /// <summary>Latest clock seen (UTC ms), for detecting a clock set back.</summary>
        public long LastSeen { get; set; }
        /// <summary>Last successful server fetch (UTC ms).</summary>
        public long FetchedAt { get; set; }
    }

    private sealed record Reply(string? Token, string? Session, string? Email, bool HasAccount,
        bool Waiting, string? Code, string? Url, int Seconds);
}
