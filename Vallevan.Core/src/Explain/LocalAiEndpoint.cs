using Vallevan.Core.Localization;

namespace Vallevan.Core.Explain;

/// <summary>The local AI server address from the settings (an Ollama-style HTTP endpoint).</summary>
public static class LocalAiEndpoint
{
    /// <summary>Accepts an absolute http(s) address without query or fragment; "localhost:11434" gets "http://".</summary>
    public static bool TryNormalize(string? text, out Uri endpoint, out string? error)
    {
        endpoint = null!;
        error = null;
        var value = text?.Trim() ?? "";
        if (value.Length > 0 && !value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            error = L.T("Geçerli bir http adresi girin (ör. http://127.0.0.1:11434).");
            return false;
        }
        endpoint = uri;
        return true;
    }

    public static string ToText(Uri endpoint) => endpoint.GetLeftPart(UriPartial.Path).TrimEnd('/');
}
