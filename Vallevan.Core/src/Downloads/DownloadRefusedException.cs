namespace Vallevan.Core.Downloads;

/// <summary>Vallevan will not download this on purpose (DRM, encrypted or live streams); retrying does not help.</summary>
public sealed class DownloadRefusedException : DownloadException
{
    public DownloadRefusedException(string message) : base(message) { }
}
