using System.Net;

namespace Vallevan.Core.Downloads;

/// <summary>What every request of one download carries: address, cookies, referrer, user agent, login.</summary>
public sealed class RequestContext
{
    public required Uri Url { get; init; }
    public string? Cookies { get; init; }
    public string? Referrer { get; init; }
    public string? UserAgent { get; init; }
    public NetworkCredential? Credential { get; init; }

    /// <summary>The address after redirects, once a probe has found it; later requests go there.</summary>
    public Uri? FinalUrl { get; set; }

    public static RequestContext From(DownloadItem item, DownloadSecrets secrets) => new()
    {
        Url = new Uri(item.Url),
        Cookies = secrets.Cookies,
        Referrer = item.Referrer,
        UserAgent = item.UserAgent,
        Credential = secrets.Credential,
    };
}
