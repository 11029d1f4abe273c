namespace Vallevan.Core.Downloads;

/// <summary>
/// İnen dosyanın SHA-256 değeri beklenenle tutmadığında atılır; dosya yerinde kalır.
/// </summary>
public sealed class HashMismatchException : DownloadException
{
    /// <summary>
    /// The path is the final placed location, so the caller can point to the kept file.
    /// </summary>
    public HashMismatchException(string message, string filePath) : base(message)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
}
