using System;
using System.Collections.Generic;
using System.IO;
using Vallevan.Core.Downloads;
using Vallevan.Core.Localization;

namespace Vallevan.App.Services;

/// <summary>
/// Request mode `vallevan --indirme-istegi <file.json>`: reads the request file and sends it
/// to a running instance through <see cref="DownloadPipeClient"/>. If no instance accepts the
/// connection, the request is kept as <see cref="Pending"/>. The reply is written to stdout as JSON.
/// </summary>
public static class DownloadRequestEntry
{
    public const string Flag = "--indirme-istegi";

    /// <summary>Max reading limit for the request file (meta really is a few KB).</summary>
    public const int MaxFileBytes = 1024 * 1024;

    public static DownloadPipeRequest? Pending { get; private set; }

    public static bool IsRequested(IReadOnlyList<string> args)
    {
        return args.Count > 0 && args[0] == Flag;
    }

    /// <summary>
    /// Returns the exit code; null only if no running instance accepted the request
    /// (<see cref="Pending"/> is set then).
    /// </summary>
    public static int? Handle(IReadOnlyList<string> args)
    {
        // Exit code 2 marks a usage or input error, and 1 marks a reply that was not Ok.
        if (args.Count < 2 || !File.Exists(args[1]))
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan --indirme-istegi <istek.json>"));
            return 2;
        }

        DownloadPipeRequest request;
        try
        {
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (new FileInfo(args[1]).Length > MaxFileBytes)
            {
                throw new IOException(L.T("İstek dosyası çok büyük."));
            }

            if (DownloadPipeProtocol.ParseRequest(File.ReadAllText(args[1]), out var error) is not { } parsed)
            {
                // A parse error is rethrown as IOException so the catch below turns it into the
                // same JSON failure reply on stdout.
                throw new IOException(error);
            }

            request = parsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(DownloadPipeProtocol.Serialize(DownloadPipeReply.Fail(ex.Message)));
            return 2;
        }

        var reply = TrySend(request);
        if (reply == null)
        {
            // With no instance listening, the request is parked so that this process can start and
            // serve it through DeliverPending.
            Pending = request;
            return null;
        }

        Console.WriteLine(DownloadPipeProtocol.Serialize(reply));
        return reply.Ok ? 0 : 1;
    }

    /// <summary>Null if the Vallevan app is not accepting the connection.</summary>
    public static DownloadPipeReply? TrySend(DownloadPipeRequest request)
    {
        try
        {
            // Runs synchronously because this is called during startup, before any UI or
            // synchronization context exists.
            return new DownloadPipeClient().SendAsync(request, System.Threading.CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (DownloadPipeUnavailableException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used when another instance is already running: retries sending the pending request
    /// while that instance is not yet accepting connections, writes the reply and returns
    /// the exit code.
    /// </summary>
    public static int ForwardPendingToRunning()
    {
        var request = Pending;
        if (request == null)
        {
            return 0;
        }

        // Twenty attempts 500 ms apart give a starting instance about 10 seconds to open its pipe.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var live = TrySend(request);
            if (live != null)
            {
                Console.WriteLine(DownloadPipeProtocol.Serialize(live));
                return live.Ok ? 0 : 1;
            }

            System.Threading.Thread.Sleep(500);
        }

        Console.WriteLine(DownloadPipeProtocol.Serialize(DownloadPipeReply.Fail(
            L.T("Vallevan çalışıyor ama indirme kanalı yanıt vermedi."))));
        return 1;
    }

    /// <summary>
    /// Hands the pending request to this instance's own <see cref="DownloadService.HandleAsync"/>
    /// without waiting for the result.
    /// </summary>
    public static void DeliverPending()
    {
        var request = Pending;
        if (request == null)
        {
            return;
        }

        // Cleared before handing off, so a second call cannot add the same request twice.
        Pending = null;
        // Discarding the task means any reply, including a failure, is not reported to the caller.
        _ = DownloadService.HandleAsync(request, System.Threading.CancellationToken.None);
    }
}
