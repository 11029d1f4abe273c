using System.Text.Json.Serialization;
using System.Windows;
using Vallevan.Core.Localization;
using Vallevan.Core.Util;

namespace Vallevan.Core.Downloads;

/// <summary>Which media operation a download record asks for.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DownloadKind>))]
public enum DownloadKind
{
    /// <summary>
    /// String converters keep saved records readable and let this order change without breaking
    /// them.
    /// </summary>
    Http,
    Hls,
    Video,
}

[JsonConverter(typeof(JsonStringEnumConverter<DownloadStatus>))]
public enum DownloadStatus
{
    Queued,
    Scheduled,
    Running,
    Paused,
    Completed,
    Failed,
    Canceled,
}

[JsonConverter(typeof(JsonStringEnumConverter<DownloadPriority>))]
public enum DownloadPriority
{
    /// <summary>
    /// Explicit values make the numbers follow the priority order, so priorities can be compared as
    /// numbers.
    /// </summary>
    Low = 0,
    Normal = 1,
    High = 2,
}

/// <summary>What to take off the link: the best available, a size cap, or sound only.</summary>
public enum VideoQuality
{
    /// <summary>
    /// The two audio choices save sound only; the rest cap the video height.
    /// </summary>
    Best,
    Up1080,
    Up720,
    AudioMp3,
    AudioM4a,
}
