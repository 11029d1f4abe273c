using System.Diagnostics;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// The caller's end of the privileged helper channel: starts the helper process (pkexec …
/// --yardimci), then sends one JSON request per line on its stdin and reads one JSON reply per
/// line from its stdout (<see cref="HelperServer"/>). Requests are sent one at a time.
/// </summary>
public sealed class HelperClient : IAsyncDisposable
{
    private readonly Process _process;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Action<string>? _log;

    private HelperClient(Process process, Action<string>? log)
    {
        _process = process;
        _log = log;
    }

    public bool IsAlive
    {
        get
        {
            try { return !_process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Starts the helper and waits for its answer to a ping (the password prompt happens in
    /// between). Null when it cannot start, the prompt is dismissed or no answer comes in time.
    /// </summary>
    public static async Task<HelperClient?> StartAsync(
        ProcessStartInfo launch, TimeSpan startTimeout, CancellationToken ct, Action<string>? log = null)
    {
        launch.UseShellExecute = false;
        launch.RedirectStandardInput = true;
        launch.RedirectStandardOutput = true;
        launch.RedirectStandardError = false;
        var process = new Process { StartInfo = launch };
        try
        {
            if (!process.Start()) { process.Dispose(); return null; }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log?.Invoke("yetkili yardımcı başlatılamadı: " + e.Message);
            process.Dispose();
            return null;
        }

        var client = new HelperClient(process, log);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(startTimeout);
        try
        {
            var pong = await client.ExchangeAsync(new HelperRequest { Op = "ping" }, deadline.Token).ConfigureAwait(false);
            if (pong is { Ok: true }) return client;
            log?.Invoke("yetkili yardımcı yanıt vermedi" + (pong is null ? "" : ": " + pong.Err));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            log?.Invoke("yetkili yardımcı zamanında yanıt vermedi");
        }
        catch (OperationCanceledException)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await client.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// One request, one reply. A helper that has gone away answers with code 126, which callers
    /// treat like a dismissed prompt and fall back to pkexec.
    /// </summary>
    public async Task<HelperResponse> SendAsync(HelperRequest request, CancellationToken ct)
    {
        try
        {
            return await ExchangeAsync(request, ct).ConfigureAwait(false)
                   ?? HelperResponse.Fail(L.T("Yetkili yardımcı yanıt vermedi."), 126);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException
                                      or System.Text.Json.JsonException)
        {
            _log?.Invoke("yetkili yardımcı bağlantısı koptu: " + e.Message);
            return HelperResponse.Fail(L.T("Yetkili yardımcı yanıt vermedi."), 126);
        }
    }

    private async Task<HelperResponse?> ExchangeAsync(HelperRequest request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsAlive) return null;
            await _process.StandardInput.WriteLineAsync(HelperJson.Serialize(request).AsMemory(), ct).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            // Blank lines are never replies; the server writes exactly one line per request.
            string? line;
            do line = await _process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
            while (line is not null && string.IsNullOrWhiteSpace(line));
            return line is null ? null : HelperJson.Deserialize<HelperResponse>(line);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Asks the helper to exit, then makes sure it has.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (IsAlive)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try
                {
                    await ExchangeAsync(new HelperRequest { Op = "exit" }, cts.Token).ConfigureAwait(false);
                    await _process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or OperationCanceledException or System.Text.Json.JsonException)
                {
                }
                if (IsAlive)
                {
                    try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                }
            }
        }
        finally
        {
            _process.Dispose();
            _gate.Dispose();
        }
    }
}
