namespace Vallevan.Core.Downloads;

/// <summary>A failure that may pass (dropped connection, busy server); the request is retried.</summary>
public sealed class TransientDownloadException : DownloadException
{
    public TransientDownloadException(string message, TimeSpan? retryAfter = null, Exception? inner = null)
        : base(message, inner) => RetryAfter = retryAfter;

    /// <summary>The wait the server asked for (Retry-After), if any.</summary>
    public TimeSpan? RetryAfter { get; }
}
