using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Video quality presets: their stored keys, names, the yt-dlp arguments they turn into and which
/// of them a video offers. The format selector is always built here, never taken from an address.
/// </summary>
public static class VideoQualityRules
{
    private static readonly (VideoQuality Quality, string Key)[] Keys =
    [
        (VideoQuality.Best, "en-iyi"), (VideoQuality.Up1080, "1080p"), (VideoQuality.Up720, "720p"),
        (VideoQuality.AudioMp3, "mp3"), (VideoQuality.AudioM4a, "m4a"),
    ];

    public static string Key(VideoQuality quality) => Keys.First(k => k.Quality == quality).Key;

    /// <summary>The preset of a stored key; unknown or empty keys give <see cref="VideoQuality.Best"/>.</summary>
    public static VideoQuality Parse(string? key)
    {
        foreach (var (quality, k) in Keys)
            if (string.Equals(k, key?.Trim(), StringComparison.OrdinalIgnoreCase)) return quality;
        return VideoQuality.Best;
    }

    public static string DisplayName(VideoQuality quality) => quality switch
    {
        VideoQuality.Up1080 => L.T("En çok 1080p"),
        VideoQuality.Up720 => L.T("En çok 720p"),
        VideoQuality.AudioMp3 => L.T("Yalnız ses (MP3)"),
        VideoQuality.AudioM4a => L.T("Yalnız ses (M4A)"),
        _ => L.T("En iyi kalite"),
    };

    /// <summary>The extension the saved file is expected to get.</summary>
    public static string ExpectedExtension(VideoQuality quality) => quality switch
    {
        VideoQuality.AudioMp3 => ".mp3",
        VideoQuality.AudioM4a => ".m4a",
        _ => ".mp4",
    };

    /// <summary>
    /// The presets this video offers: always the best quality first; the height caps only when the
    /// video goes above them; sound only when it has sound (MP3 needs ffmpeg to convert).
    /// </summary>
    public static IEnumerable<VideoQuality> Available(VideoInfo video, bool hasFfmpeg)
    {
        yield return VideoQuality.Best;
        if (video.MaxHeight is > 1080) yield return VideoQuality.Up1080;
        if (video.MaxHeight is > 720) yield return VideoQuality.Up720;
        if (!video.HasAudio) yield break;
        if (hasFfmpeg) yield return VideoQuality.AudioMp3;
        yield return VideoQuality.AudioM4a;
    }

    /// <summary>
    /// yt-dlp format arguments. With ffmpeg the best video and audio are joined into an MP4;
    /// without it only formats that already hold both can be taken.
    /// </summary>
    public static IEnumerable<string> Arguments(VideoQuality quality, bool ffmpegAvailable)
    {
        static string[] Video(string filter, bool ffmpeg) => ffmpeg
            ? ["-f", $"bv*{filter}+ba/b{filter}/b", "--merge-output-format", "mp4"]
            : ["-f", $"b{filter}/b"];
        return quality switch
        {
            VideoQuality.Up1080 => Video("[height<=1080]", ffmpegAvailable),
            VideoQuality.Up720 => Video("[height<=720]", ffmpegAvailable),
            VideoQuality.AudioMp3 when ffmpegAvailable => ["-f", "ba/b", "-x", "--audio-format", "mp3"],
            VideoQuality.AudioMp3 or VideoQuality.AudioM4a when !ffmpegAvailable => ["-f", "ba[ext=m4a]/ba"],
            VideoQuality.AudioM4a => ["-f", "ba[ext=m4a]/ba/b", "-x", "--audio-format", "m4a"],
            _ => Video("", ffmpegAvailable),
        };
    }

    /// <summary>Subtitle arguments: none without a language; embedded into the video when ffmpeg is there.</summary>
    public static IEnumerable<string> SubtitleArguments(string? language, bool ffmpegAvailable)
    {
        if (string.IsNullOrWhiteSpace(language)) return [];
        string[] args = ["--write-subs", "--sub-langs", language.Trim()];
        return ffmpegAvailable ? [.. args, "--embed-subs"] : args;
    }
}
