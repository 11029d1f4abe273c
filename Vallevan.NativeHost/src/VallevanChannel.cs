using System.Text.Json.Nodes;

namespace Vallevan.NativeHost;

/// <summary>Bounded waits for one browser message.</summary>
/// <param name="QuickConnect">First connection attempt; short so a missing Vallevan is noticed quickly.</param>
/// <param name="StartupConnect">Deadline after an actual Vallevan launch attempt.</param>
/// <param name="Reply">Read/write timeout for the one JSON line on an established connection.</param>
public sealed record VallevanChannelTimings(
    TimeSpan QuickConnect,
    TimeSpan StartupConnect,
    TimeSpan Reply)
{
    /// <summary>The waits used outside of tests.</summary>
    public static VallevanChannelTimings Default { get; } = new(
        QuickConnect: TimeSpan.FromMilliseconds(500),
        StartupConnect: TimeSpan.FromSeconds(10),
        Reply: TimeSpan.FromSeconds(15));
}

/// <summary>
/// Sends browser messages to Vallevan over its local pipe. Replies are one JSON line. At most one
/// launch attempt per channel.
/// </summary>
public sealed class VallevanChannel : IVallevanChannel
{
    private readonly VallevanPipeClient _client;
    private readonly IVallevanLauncher _launcher;
    private readonly VallevanChannelTimings _timings;
    /// <summary>
    /// Set once per channel. Later messages never launch again, even if the first launch failed.
    /// </summary>
    private bool _launched;

    public VallevanChannel(VallevanPipeClient client, IVallevanLauncher launcher, VallevanChannelTimings timings)
    {
        _client = client;
        _launcher = launcher;
        _timings = timings;
    }

    public async Task<JsonObject?> SendAsync(JsonObject request, bool startIfNeeded, CancellationToken ct)
    {
        // A quick attempt comes first, so a running Vallevan answers without any launch.
        var reply = await _client.TrySendAsync(request, _timings.QuickConnect, _timings.Reply, ct).ConfigureAwait(false);
        if (reply != null) return reply;
        if (!startIfNeeded || _launched) return null;

        // This is set before Start, so a failed or throwing launch still uses up the one attempt.
        _launched = true;
        // A launch failure reason is dropped here. The caller sees null, the same as when there is
        // no reply.
        if (_launcher.Start() != null) return null;

        // By default this allows up to 10 s to connect after the launch, then 15 s for the reply
        // line.
        // The connect keeps retrying within that time until the started Vallevan opens its pipe.
        reply = await _client.TrySendAsync(request, _timings.StartupConnect, _timings.Reply, ct).ConfigureAwait(false);
        return reply;
    }
}

/// <summary>Why a state-based browser command could not produce an answer.</summary>
public sealed class VallevanChannelException : Exception
{
    /// <summary>
    /// The outcome's code, carried to the extension alongside the message.
    /// </summary>
    public string Code { get; }

    /// <summary>Creates the exception with its code and a readable reason.</summary>
    public VallevanChannelException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
}
