using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vallevan.NativeHost;

/// <summary>
/// Speaks Vallevan's download-channel protocol:
/// one UTF-8 JSON line each way over the named pipe
/// <c>vallevan-&lt;kullanici&gt;-indir</c>.
///
/// The connection deliberately stays <i>outside</i> of
/// <see cref="System.Text.Json.JsonSerializer"/> / reflection: the caller hands in
/// a <see cref="JsonObject"/>, the reply is validated here as a
/// <see cref="JsonObject"/> and handed back whole for the command class
/// that knows its shape.
/// </summary>
public sealed class VallevanPipeClient
{
    /// <summary>Name of the channel Vallevan creates for <paramref name="userName"/>.</summary>
    public static string PipeNameFor(string userName) => $"vallevan-{userName}-indir";

    /// <summary>
    /// Vallevan's env wins, the current OS user is the fallback. An env var
    /// that is set but empty counts as unset.
    /// </summary>
    public static string DefaultPipeName()
    {
        // An unset variable and an empty one both fall back to the name built from the OS user
        // name.
        string? env = Environment.GetEnvironmentVariable("VALLEVAN_INDIR_KANALI");
        return env is { Length: > 0 } ? env : PipeNameFor(Environment.UserName);
    }

    /// <summary>Pipe this client connects to — <c>\\.\pipe\&lt;PipeName&gt;</c>.</summary>
    public string PipeName { get; }

    public VallevanPipeClient(string pipeName) => PipeName = pipeName;

    /// <summary>
    /// Open the channel, write <paramref name="request"/> as one JSON line,
    /// return Vallevan's one-line reply.
    ///
    /// <paramref name="connectTimeout"/> bounds only the wait for a server
    /// instance to accept; <paramref name="replyTimeout"/> bounds everything
    /// after the connect.
    ///
    /// Failures come back as <see cref="VallevanChannelException"/> with a
    /// <c>hata.kod</c> allow-list value; nothing else leaks out except
    /// cancellation. The stream is disposed — and with it the handle —
    /// on every path.
    /// </summary>
    public async Task<JsonObject> SendAsync(
        JsonObject request,
        TimeSpan connectTimeout,
        TimeSpan replyTimeout,
        CancellationToken ct)
    {
        // Disposed at scope exit on every path, including the exceptions translated below.
        await using NamedPipeClientStream pipe = new(
            ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        try
        {
            // Clamp keeps the int conversion in range: a negative span becomes 0, one longer than
            // int.MaxValue ms is capped.
            await pipe.ConnectAsync(
                    (int)Math.Clamp(connectTimeout.TotalMilliseconds, 0, int.MaxValue),
                    ct)
                .ConfigureAwait(false);

            // A process that does not own the pipe gets nothing sent to it.
            if (OperatingSystem.IsWindows()) VerifyOwnerWindows(pipe);
        }
        catch (TimeoutException ex)
        {
            throw new VallevanChannelException("vallevan-kapali", "Vallevan's download channel is not available", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new VallevanChannelException("izin-yok", "access to Vallevan's download channel was denied", ex);
        }
        catch (IOException ex)
        {
            // An IOException during connect means a server was found but the connection failed; it
            // maps to the same code as a timeout.
            throw new VallevanChannelException("vallevan-kapali", "Vallevan's download channel refused the connection", ex);
        }

        using CancellationTokenSource wire = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The reply timer starts only after the connect succeeds, so the two limits add up rather
        // than overlap.
        wire.CancelAfter(replyTimeout);

        byte[] reply;
        try
        {
            // The trailing '\n' is the frame terminator the peer reads up to; JSON from
            // ToJsonString has no raw newlines inside it.
            byte[] line = Encoding.UTF8.GetBytes(
                request.ToJsonString() + '\n');
            await pipe.WriteAsync(line, wire.Token).ConfigureAwait(false);
            await pipe.FlushAsync(wire.Token).ConfigureAwait(false);

            // The 1 MiB cap applies to the reply only; the request size is whatever ToJsonString
            // produces.
            reply = await ReadLineAsync(pipe, 1024 * 1024, wire.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new VallevanChannelException("zaman-asimi", "Vallevan did not reply in time", ex);
        }
        catch (IOException ex)
        {
            // IOException here is raised after connect, so it is reported as a reply failure, not
            // as vallevan-kapali.
            throw new VallevanChannelException("gecersiz-yanit", "the connection to Vallevan was closed", ex);
        }

        return ParseReply(reply);
    }

    /// <summary>
    /// Quick attempt: <see cref="SendAsync"/>, but null instead of <c>vallevan-kapali</c> when no
    /// Vallevan accepts within <paramref name="connectTimeout"/>, so the caller may launch it.
    /// </summary>
    public async Task<JsonObject?> TrySendAsync(JsonObject request, TimeSpan connectTimeout, TimeSpan replyTimeout, CancellationToken ct)
    {
        try { return await SendAsync(request, connectTimeout, replyTimeout, ct).ConfigureAwait(false); }
        catch (VallevanChannelException e) when (e.Code == "vallevan-kapali") { return null; }
    }

    /// <summary>
    /// Validate one reply line: a JSON object carrying <c>tamam</c> as a JSON
    /// boolean (a string "true" does not pass).
    /// </summary>
    public static JsonObject ParseReply(ReadOnlySpan<byte> line)
    {
        JsonNode? document;
        try
        {
            document = JsonNode.Parse(line);
        }
        catch (JsonException ex)
        {
            throw new VallevanChannelException("gecersiz-yanit", "Vallevan's reply is not valid JSON", ex);
        }

        if (document is not JsonObject reply)
            throw new VallevanChannelException("gecersiz-yanit", "Vallevan's reply is not a JSON object");

        JsonValue? tamam = reply["tamam"] as JsonValue;
        // A present but null value, a string or a number all fail here; only a JSON true or false
        // passes.
        if (tamam is null
            || tamam.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
            throw new VallevanChannelException("gecersiz-yanit", "Vallevan's reply has no \"tamam\" field");

        return reply;
    }

    /// <summary>
    /// One '\n'-terminated line, without the terminator (and without a '\r'
    /// a Windows peer might append). A reply longer than
    /// <paramref name="maxBytes"/> is rejected, not buffered, so a peer
    /// cannot grow this without bound.
    ///
    /// Returns a copy — the JSON document is read long after the 4 KiB
    /// chunk is reused.
    /// </summary>
    public static async Task<byte[]> ReadLineAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using MemoryStream buffer = new();
        byte[] chunk = new byte[4096];
        int read;

        do
        {
            read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            // End of stream before a newline still returns what was read, so an unterminated final
            // line is accepted.
            if (read == 0) break;

            // Only the first newline in the chunk counts; bytes after it in the same chunk are
            // dropped.
            int newline = Array.IndexOf(chunk, (byte)'\n', 0, read);
            int take = newline >= 0 ? newline : read;
            // Checked before writing, so the buffer never exceeds maxBytes; a line of exactly
            // maxBytes is accepted.
            if (buffer.Length + take > maxBytes)
                throw new VallevanChannelException("gecersiz-yanit", "Vallevan's reply is too large");

            buffer.Write(chunk, 0, take);
            if (newline >= 0) break; // anything after the newline is discarded
        }
        while (true);

        // A bare "\n" also lands here, as does an immediate close.
        if (buffer.Length == 0)
            throw new VallevanChannelException("gecersiz-yanit", "Vallevan closed the connection without a reply");

        byte[] line = buffer.ToArray();

        // Only one trailing '\r' is removed; "\r\r" leaves one behind.
        return line.Length > 0 && line[^1] == (byte)'\r'
            ? line[..^1]
            : line;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void VerifyOwnerWindows(NamedPipeClientStream pipe)
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();

        // Owner is compared as a SID, so a same-named account on another domain does not match.
        IdentityReference? owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));

        // Compared against the process token's user, not the name used to build the pipe name.
        if (owner is null || !owner.Equals(identity.User))
            throw new VallevanChannelException("izin-yok", "Vallevan's download channel belongs to another user");
    }
}
