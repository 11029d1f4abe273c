using System.Diagnostics;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// The caller's end of the privileged helper (<see cref="HelperServer"/>): starts the helper process
/// once (one password prompt), then sends one JSON line per request and reads one JSON line back.
/// Requests are sent one at a time.
/// </summary>
public sealed class HelperClient : IAsyncDisposable
{
    private readonly Process _process;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _broken;

    private HelperClient(Process process) => _process = process;

    /// <summary>True while the helper process runs and its channel has not failed.</summary>
    public bool IsAlive
    {
        get
        {
            try { return !_broken && !_process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Starts the helper and waits (up to <paramref name="startTimeout"/>, which covers the password
    /// dialog) for its answer to a "ping". Null when it could not be started or did not answer.
    /// </summary>
    public static async Task<HelperClient?> StartAsync(
        ProcessStartInfo launch, TimeSpan startTimeout, CancellationToken ct, Action<string>? log = null)
    {
        launch.UseShellExecute = false;
        launch.RedirectStandardInput = true;
        launch.RedirectStandardOutput = true;
        launch.RedirectStandardError = true;
        launch.StandardInputEncoding = new UTF8Encoding(false);
        launch.StandardOutputEncoding = Encoding.UTF8;
        launch.StandardErrorEncoding = Encoding.UTF8;

        Process process;
        try { process = Process.Start(launch) ?? throw new InvalidOperationException(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log?.Invoke("yetkili yardımcı başlatılamadı: " + ex.Message);
            return null;
        }
        // The helper's diagnostics go to stderr; they are passed to the log line by line.
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) log?.Invoke(line); };
        process.BeginErrorReadLine();

        var client = new HelperClient(process);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(startTimeout);
        try
        {
            var answer = await client.SendAsync(new HelperRequest { Op = "ping" }, timeout.Token).ConfigureAwait(false);
            if (answer.Ok && answer.Out == "pong") return client;
            log?.Invoke("yetkili yardımcı yanıt vermedi: " + answer.Err);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            log?.Invoke("yetkili yardımcı zamanında başlamadı");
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
    /// Sends one request and returns the helper's answer. A helper that is gone before the request
    /// was written answers code 126 (nothing ran, the caller may take the pkexec path); one that
    /// fails after it answers code 1.
    /// </summary>
    public async Task<HelperResponse> SendAsync(HelperRequest request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsAlive) return HelperResponse.Fail(L.T("Yetkili yardımcı çalışmıyor."), 126);
            try
            {
                await _process.StandardInput.WriteLineAsync(HelperJson.Serialize(request).AsMemory(), ct).ConfigureAwait(false);
                await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                _broken = true;
                return HelperResponse.Fail(L.T("Yetkili yardımcı çalışmıyor."), 126);
            }

            string? line;
            try { line = await _process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // The answer to this request would arrive later and be read as the next one's.
                _broken = true;
                throw;
            }
            catch (IOException) { line = null; }

            if (line is null)
            {
                _broken = true;
                return HelperResponse.Fail(L.T("Yetkili yardımcı yanıt vermeden kapandı."));
            }
            try
            {
                return HelperJson.Deserialize<HelperResponse>(line)
                       ?? HelperResponse.Fail(L.T("Yetkili yardımcının yanıtı okunamadı."));
            }
            catch (System.Text.Json.JsonException)
            {
                return HelperResponse.Fail(L.T("Yetkili yardımcının yanıtı okunamadı."));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Asks the helper to exit; one that does not leave within two seconds is killed.</summary>
    public async ValueTask DisposeAsync()
    {
        if (IsAlive)
        {
            try
            {
                await _process.StandardInput.WriteLineAsync(HelperJson.Serialize(new HelperRequest { Op = "exit" })).ConfigureAwait(false);
                await _process.StandardInput.FlushAsync().ConfigureAwait(false);
                _process.StandardInput.Close();
            }
            catch (IOException) { }
        }
        try
        {
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        catch (InvalidOperationException) { }
        _broken = true;
        _process.Dispose();
        _gate.Dispose();
    }
}
