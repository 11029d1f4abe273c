namespace Vallevan.Core.Downloads;

/// <summary>The file on the server changed during the transfer; the partial data cannot be joined with it.</summary>
public sealed class RemoteChangedException : DownloadException
{
    public RemoteChangedException(string message) : base(message) { }
}
