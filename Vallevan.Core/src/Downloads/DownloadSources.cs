namespace Vallevan.Core.Downloads;

/// <summary>Where a download request came from. The values are stored and shown through L.T.</summary>
public static class DownloadSources
{
    public const string Manual = "elle";
    public const string Browser = "tarayıcı";
    public const string Clipboard = "pano";
}
