using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vallevan.NativeHost;

/// <summary>
/// One browser connection over stdio. Browser native messaging frames every message with a 4-byte
/// little-endian length followed by that many bytes of UTF-8 JSON, both ways. Each message is
/// answered with exactly one framed reply; replies carry the JSON bool <c>tamam</c>, and the host's
/// own failures add <c>hata.kod</c> / <c>hata.mesaj</c>.
/// </summary>
/// <remarks>
/// Messages: <c>{"tur":"durum"}</c>; <c>{"tur":"indir","url":…,"start":bool}</c> with the optional keys of
/// <see cref="DownloadRequest.ToPipeJson"/>; <c>{"tur":"toplu","ogeler":[…],"start":bool}</c>, whose entries
/// carry the <c>indir</c> keys and are answered together under <c>sonuclar</c>.
/// </remarks>
public sealed class HostSession
{
    /// <summary>Largest message accepted from the browser (Chromium's limit towards a host).</summary>
    public const int MaxMessageBytes = 64 * 1024 * 1024;

    /// <summary>The session ends when no message arrives for this long.</summary>
    public static TimeSpan DefaultIdleTimeout { get; } = TimeSpan.FromMinutes(5);

    private readonly IVallevanChannel _channel;
    private readonly string _version;
    private readonly Action<string>? _log;
    private readonly Action? _onMessage;

    /// <param name="channel">Where messages go.</param>
    /// <param name="version">This host's version, reported in the status reply.</param>
    /// <param name="log">Diagnostic lines; never stdout.</param>
    /// <param name="onMessage">Called once per message read from the browser.</param>
    public HostSession(IVallevanChannel channel, string version, Action<string>? log = null, Action? onMessage = null)
    {
        _channel = channel;
        _version = version;
        _log = log;
        _onMessage = onMessage;
    }

    /// <summary>
    /// Answers messages until the input ends (0), no message comes within <paramref name="idle"/> (0)
    /// or a frame is broken (1: truncated or oversize; framing is lost, so one error reply is written
    /// and the session ends).
    /// </summary>
    public async Task<int> RunAsync(Stream stdin, Stream stdout, TimeSpan idle)
    {
        while (true)
        {
            // Console streams ignore cancellation, so the idle limit races the read instead of
            // cancelling it; the abandoned read ends with the process.
            var read = ReadFrameAsync(stdin);
            using (var timer = new CancellationTokenSource())
            {
                var first = await Task.WhenAny(read, Task.Delay(idle, timer.Token)).ConfigureAwait(false);
                timer.Cancel();
                if (first != read) { _log?.Invoke("idle, ending"); return 0; }
            }

            byte[]? frame;
            try { frame = await read.ConfigureAwait(false); }
            catch (VallevanChannelException e)
            {
                _log?.Invoke(e.Message);
                await WriteFrameAsync(stdout, Error(e.Code, e.Message)).ConfigureAwait(false);
                return 1;
            }
            if (frame is null) return 0;

            _onMessage?.Invoke();
            var reply = await HandleAsync(frame, CancellationToken.None).ConfigureAwait(false);
            if (reply["hata"] is JsonObject failed) _log?.Invoke($"error {failed["kod"]}: {failed["mesaj"]}");
            await WriteFrameAsync(stdout, reply).ConfigureAwait(false);
        }
    }

    /// <summary>Reads one frame's body; null at a clean end of input.</summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream input)
    {
        var header = new byte[4];
        var got = await input.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < 4) throw new VallevanChannelException("gecersiz-istek", "the browser message ended inside its length");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length > MaxMessageBytes) throw new VallevanChannelException("cok-buyuk", "the browser message is too large");
        var body = new byte[length];
        if (await input.ReadAtLeastAsync(body, body.Length, throwOnEndOfStream: false).ConfigureAwait(false) < body.Length)
            throw new VallevanChannelException("gecersiz-istek", "the browser message ended early");
        return body;
    }

    /// <summary>Writes <paramref name="message"/> as one frame in a single write.</summary>
    public static async Task WriteFrameAsync(Stream output, JsonObject message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await output.WriteAsync(frame).ConfigureAwait(false);
        await output.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The <c>durum</c> or <c>indir</c> message as a command; null with <paramref name="error"/> when it is
    /// neither or lacks its <c>url</c>.
    /// </summary>
    public static HostCommand? Parse(JsonObject message, out string? error)
    {
        error = null;
        switch (Text(message, "tur"))
        {
            case "durum":
                return new StatusCommand();
            case "indir":
                var request = ReadRequest(message, out error);
                return error is null ? new DownloadCommand(request, Flag(message, "start")) : null;
            default:
                error = "unknown message type";
                return null;
        }
    }

    /// <summary>The entries of a <c>toplu</c> message; an entry that is unusable keeps its reason.</summary>
    public static IReadOnlyList<BatchItem> ParseBatch(JsonArray entries)
        => entries.Select(e =>
        {
            var request = ReadRequest(e as JsonObject ?? new JsonObject(), out var error);
            return new BatchItem(request, error);
        }).ToList();

    private async Task<JsonObject> HandleAsync(byte[] frame, CancellationToken ct)
    {
        JsonObject? message;
        try { message = JsonNode.Parse(frame) as JsonObject; }
        catch (JsonException) { message = null; }
        if (message is null) return Error("gecersiz-istek", "the browser message is not a JSON object");

        if (Text(message, "tur") == "toplu")
        {
            if (message["ogeler"] is not JsonArray entries) return Error("gecersiz-istek", "the batch has no \"ogeler\" list");
            var items = ParseBatch(entries);
            _log?.Invoke($"toplu {items.Count}");
            var start = Flag(message, "start");
            JsonArray results = [];
            foreach (var item in items)
            {
                // An unusable entry still goes to Vallevan, which answers its rejection like any other.
                if (item.Error is not null) _log?.Invoke($"entry: {item.Error}");
                results.Add(await ForwardAsync(item.Request.ToPipeJson(), start, ct).ConfigureAwait(false));
            }
            return new JsonObject
            {
                ["tamam"] = results.All(r => r?["tamam"]?.GetValueKind() == JsonValueKind.True),
                ["sonuclar"] = results,
            };
        }

        switch (Parse(message, out var error))
        {
            case StatusCommand:
                _log?.Invoke("durum");
                // Status never launches Vallevan; it also reports this host's own version.
                var status = await ForwardAsync(StatusCommand.PipeJson(), false, ct).ConfigureAwait(false);
                status["araci"] = _version;
                return status;
            case DownloadCommand download:
                _log?.Invoke("indir " + download.Request.Describe());
                return await ForwardAsync(download.Request.ToPipeJson(), download.StartVallevan, ct).ConfigureAwait(false);
            default:
                return Error("gecersiz-istek", error ?? "unknown message");
        }
    }

    /// <summary>Vallevan's reply, or the host's error reply when it could not be had.</summary>
    private async Task<JsonObject> ForwardAsync(JsonObject request, bool start, CancellationToken ct)
    {
        try
        {
            return await _channel.SendAsync(request, start, ct).ConfigureAwait(false)
                ?? Error("vallevan-kapali", "Vallevan is not running");
        }
        catch (VallevanChannelException e) { return Error(e.Code, e.Message); }
    }

    private static DownloadRequest ReadRequest(JsonObject o, out string? error)
    {
        var url = Text(o, "url");
        error = string.IsNullOrEmpty(url) ? "the download has no \"url\"" : null;
        long? size = o["boyut"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
        return new DownloadRequest(url ?? "", Text(o, "dosyaAdi"), Text(o, "referans"), Text(o, "cerezler"),
            Text(o, "kullaniciAjani"), size, Flag(o, "sayfa"), Flag(o, "yokla"));
    }

    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool Flag(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static JsonObject Error(string code, string message)
        => new() { ["tamam"] = false, ["hata"] = new JsonObject { ["kod"] = code, ["mesaj"] = message } };
}
