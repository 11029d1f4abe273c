using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Informatie over één video en de beschikbare formaten.
/// </summary>
public sealed record VideoInfo
{
    /// <summary>Videoidentificatie.</summary>
    public required string Id { get; init; }

    /// <summary>Videotitel.</summary>
    public required string Title { get; init; }

    /// <summary>Uploader (of <c>null</c>).</summary>
    public string Uploader { get; init; }

    /// <summary>De naam van de site (bijv. <c>youtube</c>).</summary>
    public string Site { get; init; }

    /// <summary>Videoduur in seconden (of <c>null</c>).</summary>
    public double? Duration { get; init; }

    /// <summary>De bron-URL van de video.</summary>
    public string WebpageUrl { get; init; }

    /// <summary>Wanneer <c>true</c> is de video een liveuitzending.</summary>
    public bool IsLive { get; init; }

    /// <summary>Beschikbare formaten; standaard leeg.</summary>
    public IReadOnlyList<VideoFormat> Formats { get; init; } = Array.Empty<VideoFormat>();

    /// <summary>Beschikbare ondertitelingstalen; standaard leeg.</summary>
    public IReadOnlyList<string> SubtitleLanguages { get; init; } = Array.Empty<string>();

    /// <summary>Wanneer <c>true</c> zijn er formaten en hebben ze allemaal DRM.</summary>
    public bool AllDrm => Formats.Count > 0 && Formats.All(f => f.Drm);

    /// <summary>Alle formaten zonder DRM.</summary>
    public IEnumerable<VideoFormat> Usable => Formats.Where(f => !f.Drm);

    /// <summary>De grootste hoogte onder de bruikbare videoformaten (of <c>null</c>).</summary>
    public int? MaxHeight => Usable.Where(f => f.HasVideo).Max(f => f.Height);

    /// <summary>Heeft een bruikbaar formaat audio, of een formaat zonder codecinformatie?</summary>
    public bool HasAudio => Usable.Any(f => f.HasAudio || (f.AudioCodec == null && f.VideoCodec == null));
}
