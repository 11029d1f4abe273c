/*
 * Covers the phone link: pairing and authenticated status posts over HTTPS on loopback, the
 * pairing session's attempt limit and expiry, the phone store's capacity and lookup rules, and the
 * address rules that decide which peers and interfaces are allowed. The first test wires a real
 * PhoneLinkService to an in-memory settings source and a PhoneStore in a temporary folder. It then
 * reloads the store from disk to check what persisted. The other tests exercise PairingSession,
 * PhoneStore and LanAddressRules directly, with no network.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Settings;
using Xunit;

namespace Vallevan.Tests.PhoneLink;

public sealed class PhoneLinkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary folder for the
    /// service and store files; Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vallevan-phone-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Wraps a JSON string as a UTF-8 body with the application/json content type, which is how
    /// every request in these tests is sent.
    /// </summary>
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Phone_pairs_over_tls_on_loopback_then_its_token_records_a_summary()
    {
        // PhoneLinkEnabled is set, so ApplyAsync starts listening; the test checks for the
        // Listening state right after.
        var settings = new InMemorySettings(new VallevanSettings { PhoneLinkEnabled = true });
        var store = new PhoneStore(_dir);
        // The only interface offers the loopback address. SelectBindAddresses below drops
        // loopback, so the service is built with allowLoopback to bind it anyway. With
        // portOverride 0 the client builds its URL from Status.PrimaryAddress rather than a fixed
        // port.
        IReadOnlyList<LanInterface> Loopback() => [new LanInterface("lo", true, true, [IPAddress.Loopback])];
        await using var link = new PhoneLinkService(_dir, settings, store, null,
            interfaces: Loopback, allowLoopback: true, portOverride: 0);
        // Approves only the exact expected name. The accepted request sends that name padded with
        // spaces and still pairs, and the reloaded phone's Name has no spaces, so the name is
        // trimmed before this callback and before it is stored.
        link.ConfirmPairing = (name, _) => Task.FromResult(name == "Pixel");
        await link.ApplyAsync();
        Assert.Equal(PhoneLinkState.Listening, link.Status.State);
        // StartPairing returns null once a code has been accepted (see the session test), so the
        // non-null assertion holds only on a fresh session.
        string code = link.StartPairing()!;

        // The proxy is turned off so the loopback request goes straight to the service. The
        // certificate callback returns true for every certificate, so the handshake succeeds with
        // whatever certificate the service presents.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        });
        var baseUri = new Uri($"https://{link.Status.PrimaryAddress}");

        var wrong = await http.PostAsync(new Uri(baseUri, "/eslestir"),
            Json(PhoneSnapshotJson.Serialize(new PairRequest { Code = code == "000000" ? "111111" : "000000", Name = "Pixel" })));
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        // One wrong try leaves 4 attempts, which matches the five-try lock in the session test
        // below.
        Assert.Equal(4, JsonDocument.Parse(await wrong.Content.ReadAsStringAsync()).RootElement.GetProperty("attemptsLeft").GetInt32());

        var paired = await http.PostAsync(new Uri(baseUri, "/eslestir"),
            Json(PhoneSnapshotJson.Serialize(new PairRequest { Code = code, Name = " Pixel " })));
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        // The token is returned only in this response body; later requests present it as a Bearer
        // header.
        string token = JsonDocument.Parse(await paired.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString()!;
        Assert.Equal(PairingPhase.Paired, link.Pairing.Phase);

        var snapshot = new PhoneSnapshot
        {
            Model = "Pixel 8", AndroidVersion = "15", VallevanVersion = "1.0.0",
            HealthScore = 82, HealthBand = "good", Findings = [],
        };
        var status = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/durum")) { Content = Json(PhoneSnapshotJson.Serialize(snapshot)) };
        status.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(status)).StatusCode);

        var stranger = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/durum")) { Content = Json(PhoneSnapshotJson.Serialize(snapshot)) };
        // A well-formed token that was never issued must be rejected with 401, not 403, so an
        // unknown token is told apart from a wrong pairing code.
        stranger.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PhoneTokens.New());
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(stranger)).StatusCode);

        // A fresh store reads the file back: the token authenticates, the summary is kept, the token itself is not stored.
        var reloaded = new PhoneStore(_dir);
        // Reading the file back produced no LoadNote, so the saved file was read without any
        // problem being reported.
        Assert.Null(reloaded.LoadNote);
        var phone = reloaded.Authenticate(token);
        Assert.Equal("Pixel", phone?.Name);
        Assert.Equal(82, phone!.Latest!.Snapshot.HealthScore);
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(_dir, PhoneStore.FileName)));
    }

    /// <summary>
    /// A TimeProvider whose time moves only when the test assigns Now, starting at the Unix epoch,
    /// so code expiry can be stepped exactly.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Pairing_code_locks_after_five_wrong_tries_and_expires_after_its_lifetime()
    {
        var clock = new Clock();
        var session = new PairingSession(clock);
        string code = session.Start()!;
        string wrong = code == "000000" ? "111111" : "000000";
        // Four wrong tries report 4, 3, 2 and 1 attempts left. The fifth returns Locked, and after
        // that even the correct code is Locked.
        for (int left = 4; left > 0; left--)
            Assert.Equal(new PairAttempt(PairAttemptOutcome.WrongCode, left), session.Submit(wrong, "x"));
        Assert.Equal(PairAttemptOutcome.Locked, session.Submit(wrong, "x").Outcome);
        Assert.Equal(PairAttemptOutcome.Locked, session.Submit(code, "x").Outcome);

        // Starting again after a lock issues a new code, so the lock lasts only until the next
        // Start.
        code = session.Start()!;
        // Advancing by exactly CodeLifetime is enough to expire the code: the submit finds no
        // active code and the phase becomes Expired.
        clock.Now += PhoneLinkProtocol.CodeLifetime;
        Assert.Equal(PairAttemptOutcome.NoActiveCode, session.Submit(code, "x").Outcome);
        Assert.Equal(PairingPhase.Expired, session.Phase);

        code = session.Start()!;
        // Once a code is accepted, Start returns null and any further submit, even with the same
        // code, gets Busy.
        Assert.Equal(PairAttemptOutcome.Accepted, session.Submit(code, "x").Outcome);
        Assert.Null(session.Start());
        Assert.Equal(PairAttemptOutcome.Busy, session.Submit(code, "y").Outcome);
    }

    [Fact]
    public void Store_refuses_an_eleventh_phone_and_finds_by_id_or_unique_name()
    {
        var store = new PhoneStore(_dir);
        var first = store.Add("Galaxy", PhoneTokens.New())!;
        // Adds MaxPhones − 1 more phones, so the store holds exactly MaxPhones. At i == 1 it
        // reuses the first phone's name so that name is shared; the others are named "Phone 2"
        // onward.
        for (int i = 1; i < PhoneLinkProtocol.MaxPhones; i++) store.Add(i == 1 ? "Galaxy" : $"Phone {i}", PhoneTokens.New());
        Assert.True(store.IsFull);
        Assert.Null(store.Add("one more", PhoneTokens.New()));
        Assert.Same(first, store.Find(first.Id));
        // A lookup by name returns null when two phones share it. Lookups ignore case: "phone 3"
        // finds "Phone 3". A lookup by Id returns the same instance that Add returned.
        Assert.Null(store.Find("galaxy"));
        Assert.Equal("Phone 3", store.Find("phone 3")?.Name);
        Assert.True(store.Remove(first.Id));
        // Remove reports true once and false when the Id is already gone.
        Assert.False(store.Remove(first.Id));
    }

    [Theory]
    [InlineData("10.0.0.5", false, true)]
    [InlineData("172.31.255.1", false, true)]
    [InlineData("172.32.0.1", false, false)]
    [InlineData("100.64.0.1", false, false)]
    [InlineData("8.8.8.8", true, false)]
    [InlineData("127.0.0.1", false, false)]
    [InlineData("127.0.0.1", true, true)]
    [InlineData("::ffff:192.168.0.9", false, true)]
    [InlineData("fd00::1", false, false)]
    public void Peers_must_be_private_ipv4_or_allowed_loopback(string address, bool allowLoopback, bool allowed) =>
        Assert.Equal(allowed, LanAddressRules.IsAllowedPeer(IPAddress.Parse(address), allowLoopback));

    [Fact]
    public void Bind_addresses_are_private_ipv4_of_interfaces_that_are_up()
    {
        // Only wlan0's address survives. Loopback is not private IPv4, eth0 is marked not up
        // (first flag false), and wwan0's address is public. wlan0 lists its address twice but it
        // appears once, so duplicates are removed.
        IReadOnlyList<LanInterface> nics =
        [
            new("lo", true, true, [IPAddress.Loopback]),
            new("wlan0", true, false, [IPAddress.Parse("192.168.1.20"), IPAddress.Parse("192.168.1.20")]),
            new("eth0", false, false, [IPAddress.Parse("10.0.0.2")]),
            new("wwan0", true, false, [IPAddress.Parse("85.100.1.2")]),
        ];
        Assert.Equal([IPAddress.Parse("192.168.1.20")], LanAddressRules.SelectBindAddresses(nics));
    }
}
