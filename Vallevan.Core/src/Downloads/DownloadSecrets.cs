using System.Net;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Cookies and login of one download. Kept apart from <see cref="DownloadItem"/> so they are never
/// written to the download list file.
/// </summary>
public sealed record DownloadSecrets(string? Cookies, NetworkCredential? Credential)
{
    public static DownloadSecrets None { get; } = new(null, null);
}
