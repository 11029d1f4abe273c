/*
 * Exercises the browser-facing host. Each message arrives as a 4-byte little-endian length
 * followed by UTF-8 JSON, and HostSession turns it into a request for Vallevan sent through an
 * IVallevanChannel. For each message it writes one framed reply back, with its own version added.
 * A fake channel records what is sent and whether Vallevan may be started; the last test runs the
 * real pipe client against a named pipe server started in the test, one JSON line each way.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Vallevan.NativeHost;
using Xunit;

namespace Vallevan.Tests.NativeHost;

public sealed class HostSessionTests
{
    private sealed class FakeChannel(Func<JsonObject, JsonObject?> answer) : IVallevanChannel
    {
        /// <summary>
        /// Each entry keeps the request as JSON text together with the start-if-needed flag; an
        /// answer of null stands for Vallevan not being reachable.
        /// </summary>
        public List<(string Request, bool Start)> Sent { get; } = [];
        public Task<JsonObject?> SendAsync(JsonObject request, bool startIfNeeded, CancellationToken ct)
        {
            Sent.Add((request.ToJsonString(), startIfNeeded));
            return Task.FromResult(answer(request));
        }
    }

    private static byte[] Frame(string json) => Frame(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// length overrides the declared size, so a frame can claim a body larger than the bytes that
    /// follow it.
    /// </summary>
    private static byte[] Frame(byte[] body, uint? length = null)
    {
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, length ?? (uint)body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>
    /// All frames are joined into one input stream, whose end closes the session; the replies are
    /// then read back frame by frame until ReadFrameAsync returns null at the end of the output.
    /// </summary>
    private static async Task<(int Code, List<JsonObject> Replies)> RunAsync(IVallevanChannel channel, params byte[][] frames)
    {
        var output = new MemoryStream();
        var code = await new HostSession(channel, "1.2.3").RunAsync(new MemoryStream(frames.SelectMany(f => f).ToArray()), output,
            TimeSpan.FromSeconds(10));
        output.Position = 0;
        var replies = new List<JsonObject>();
        while (await HostSession.ReadFrameAsync(output) is { } body) replies.Add((JsonObject)JsonNode.Parse(body)!);
        return (code, replies);
    }

    [Fact]
    public async Task Status_RoundTripsFramedThroughChannel_WithoutLaunching()
    {
        var channel = new FakeChannel(_ => new JsonObject { ["tamam"] = true, ["surum"] = "2.0" });
        var stamps = 0;
        var output = new MemoryStream();
        var code = await new HostSession(channel, "1.2.3", onMessage: () => stamps++)
            .RunAsync(new MemoryStream(Frame("{\"tur\":\"durum\"}")), output, TimeSpan.FromSeconds(10));

        Assert.Equal(0, code);
        Assert.Equal(1, stamps);
        // A status query goes through unchanged and does not ask for Vallevan to be started.
        Assert.Equal([("{\"tur\":\"durum\"}", false)], channel.Sent);
        var bytes = output.ToArray();
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        // The host appends araci, carrying its own version 1.2.3, after the fields of the
        // channel's answer.
        Assert.Equal("{\"tamam\":true,\"surum\":\"2.0\",\"araci\":\"1.2.3\"}", Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
    }

    [Fact]
    public async Task DownloadAndBatch_BecomeIndirPipeRequests()
    {
        // Answers tamam true only for a non-empty url, so each batch item's outcome shows in the
        // reply.
        var channel = new FakeChannel(r => new JsonObject { ["tamam"] = r["url"]!.GetValue<string>().Length > 0 });
        var (code, replies) = await RunAsync(channel,
            Frame("""{"tur":"indir","url":"https://e.org/""" +
                """a.zip","dosyaAdi":"a.zip","referans":"https://e.org/","cerezler":"k=v","kullaniciAjani":"UA","boyut":""" +
                """42,"sayfa":false,"yokla":true,"start":true,"fazla":1}"""),
            Frame("""{"tur":"toplu","ogeler":[{"url":"https://e.org/1"},{"dosyaAdi":"x"}]}"""));

        Assert.Equal(0, code);
        // Known download fields pass through, start:true becomes the start flag instead of a
        // field, and sayfa and fazla are dropped. A toplu batch becomes one indir request per
        // item, none of them allowed to start Vallevan, and a missing url is sent as an empty
        // string.
        Assert.Equal([
            ("""{"tur":"indir","url":"https://e.org/""" +
                """a.zip","dosyaAdi":"a.zip","referans":"https://e.org/","cerezler":"k=v","kullaniciAjani":"UA","boyut":42,"yokla":true}""", true),
            ("""{"tur":"indir","url":"https://e.org/1"}""", false),
            // An unusable entry still goes to Vallevan, which rejects it.
            ("""{"tur":"indir","url":"","dosyaAdi":"x"}""", false),
        ], channel.Sent);
        Assert.True(replies[0]["tamam"]!.GetValue<bool>());
        // There is one reply per message; the batch reply is false here because the second item
        // was refused, and it carries both item results.
        Assert.False(replies[1]["tamam"]!.GetValue<bool>());
        Assert.Equal(2, replies[1]["sonuclar"]!.AsArray().Count);
    }

    [Fact]
    public async Task BadMessagesAndMissingVallevan_GetErrorReplies_OversizeEndsSession()
    {
        var channel = new FakeChannel(_ => null);
        var (code, replies) = await RunAsync(channel,
            Frame("not json"),
            Frame("{\"tur\":\"indir\"}"),
            Frame("{\"tur\":\"durum\"}"),
            Frame([], HostSession.MaxMessageBytes + 1u),
            Frame("{\"tur\":\"durum\"}"));

        // Code 1, because the oversize header ends the session, so the last status frame is never
        // read and gets no reply.
        Assert.Equal(1, code);
        Assert.Equal(["gecersiz-istek", "gecersiz-istek", "vallevan-kapali", "cok-buyuk"],
            replies.Select(r => r["hata"]!["kod"]!.GetValue<string>()));
        // Bad JSON and a download without a url are refused by the host itself; only the status
        // request reaches the channel, which returns null, so that one is reported as
        // vallevan-kapali.
        Assert.Single(channel.Sent);
    }

    [Fact]
    public async Task SilentBrowser_EndsAtIdleTimeout()
    {
        // The writer stays open but never writes, so the session sees no end of stream. The 200 ms
        // idle limit must end it with code 0, and the 10 s delay keeps the test from hanging if it
        // does not.
        using var writer = new AnonymousPipeServerStream(PipeDirection.Out);
        using var reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle);
        var run = new HostSession(new FakeChannel(_ => null), "1").RunAsync(reader, new MemoryStream(), TimeSpan.FromMilliseconds(200));
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Equal(0, await run);
    }

    [Fact]
    public async Task PipeClient_SpeaksOneJsonLineEachWay_AndTryReturnsNullWithoutServer()
    {
        // A fresh name per run keeps this pipe apart from any other pipe with the same prefix.
        var name = "vallevan-test-" + Guid.NewGuid().ToString("N");
        var client = new VallevanPipeClient(name);
        // With no server listening yet, TrySendAsync gives null rather than throwing.
        Assert.Null(await client.TrySendAsync(StatusCommand.PipeJson(), TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(5), default));

        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var line = Encoding.UTF8.GetString(await VallevanPipeClient.ReadLineAsync(server, 1024, default));
            // The reply ends with CRLF, and the client reads that one line and parses it.
            await server.WriteAsync(Encoding.UTF8.GetBytes("{\"tamam\":true,\"kimlik\":\"k1\"}\r\n"));
            return line;
        });
        // NoLaunch throws if the channel ever tries to start Vallevan, which must not happen here
        // because the start flag is false and the server answers.
        var channel = new VallevanChannel(client, new NoLaunch(), VallevanChannelTimings.Default);
        var reply = await channel.SendAsync(new DownloadRequest("https://e.org/f", null, null, null, null, null).ToPipeJson(), false, default);

        // The null optional fields of DownloadRequest are left out of the pipe JSON.
        Assert.Equal("{\"tur\":\"indir\",\"url\":\"https://e.org/f\"}", await serve);
        Assert.Equal("k1", reply!["kimlik"]!.GetValue<string>());
    }

    private sealed class NoLaunch : IVallevanLauncher
    {
        public string? Start() => throw new InvalidOperationException("no launch expected");
    }
}
