namespace Vallevan.Core.Downloads;

/// <summary>A download failed; the message is localized and shown to the user as it is.</summary>
public class DownloadException : Exception
{
    public DownloadException(string message, Exception? inner = null) : base(message, inner) { }
}
