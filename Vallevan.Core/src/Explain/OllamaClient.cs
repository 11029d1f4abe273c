using System.Net.Http.Json;
using System.Text.Json;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Explain;

/// <summary>Outcome of one question to the local model.</summary>
public sealed record LocalAiResult(bool Success, string? Value, string? Error);

/// <summary>Asks a local Ollama-compatible server (<c>POST /api/generate</c>, no streaming).</summary>
public sealed class OllamaClient(string baseUrl, HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// The HttpClient timeout ends a slow answer with OperationCanceledException while the caller's
    /// token is still live. The first catch reports that case as this timeout.
    /// </summary>
    public static readonly TimeSpan GenerateTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The trailing slash makes "api/generate" resolve under the base path instead of replacing its
    /// last segment. Disposing the client also disposes the handler, including one passed in.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? new HttpClientHandler())
    {
        BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = GenerateTimeout
    };

    public async Task<LocalAiResult> GenerateAsync(string model, string prompt, CancellationToken ct)
    {
        // Cancellation through ct and any exception other than HTTP or JSON errors are not caught
        // and reach the caller.
        try
        {
            // With stream false the server sends one JSON object, so the whole body is parsed at
            // once.
            using var response = await _http.PostAsJsonAsync("api/generate", new { model, prompt, stream = false }, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(false, null, L.T($"Yerel model yanıt vermedi (HTTP {(int)response.StatusCode})."));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("response", out var text) && text.GetString() is { Length: > 0 } answer
                ? new(true, answer.Trim(), null)
                : new(false, null, L.T("Yerel model boş yanıt verdi."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(false, null, L.T($"Yerel model {GenerateTimeout.TotalSeconds:0} saniyede yanıt vermedi."));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return new(false, null, L.T($"Yerel modele ulaşılamadı: {ex.Message}"));
        }
    }

    public void Dispose() => _http.Dispose();
}
