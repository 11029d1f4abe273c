namespace Vallevan.Core.Downloads;

/// <summary>
/// Eén beschikbaar formaat van een video: container, resolutie, codecs, grootte en bitrate.
/// </summary>
/// <remarks>
/// <para><b>Drm</b>: een formaat met DRM-bescherming. <see cref="VideoInfo.Usable"/> filtert
/// zulke formaten weg.</para>
/// <para><b>Codecs</b>: de waarde <c>"none"</c> betekent dat het spoor ontbreekt. Een formaat met
/// <c>VideoCodec==null &amp;&amp; AudioCodec==null</c> heeft geen codecinformatie en telt in
/// <see cref="VideoInfo.HasAudio"/> als mogelijk audio.</para>
/// </remarks>
public sealed record VideoFormat(
    string Id,
    string Ext,
    int? Height,
    int? Width,
    double? Fps,
    string VideoCodec,
    string AudioCodec,
    long? Size,
    double? Bitrate,
    string Note,
    bool Drm)
{
    /// <summary>Bevat dit formaat een videospoor?</summary>
    public bool HasVideo => VideoCodec != null && VideoCodec != "none";

    /// <summary>Bevat dit formaat een audiospoor?</summary>
    public bool HasAudio => AudioCodec != null && AudioCodec != "none";
}
