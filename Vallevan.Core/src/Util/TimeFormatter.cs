using Vallevan.Core.Localization;

namespace Vallevan.Core.Util;

/// <summary>Durations, ages and relative times in words.</summary>
public static class TimeFormatter
{
    /// <summary>A measured length of time: "850 ms", "12 sn", "3 dk 5 sn", "2 sa 10 dk", "3 gün 4 sa".</summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = span.Negate();
        if (span.TotalSeconds < 1) return L.T($"{(int)span.TotalMilliseconds} ms");
        if (span.TotalMinutes < 1) return L.T($"{(int)span.TotalSeconds} sn");
        if (span.TotalHours < 1) return span.Seconds == 0 ? L.T($"{span.Minutes} dk") : L.T($"{span.Minutes} dk {span.Seconds} sn");
        if (span.TotalDays < 1) return span.Minutes == 0 ? L.T($"{span.Hours} sa") : L.T($"{span.Hours} sa {span.Minutes} dk");
        return span.Hours == 0 ? L.T($"{(int)span.TotalDays} gün") : L.T($"{(int)span.TotalDays} gün {span.Hours} sa");
    }

    /// <summary>How old something is, in its largest unit: "3 gün", "2 saat", "1 yıl".</summary>
    public static string Age(TimeSpan age)
    {
        if (age < TimeSpan.Zero) age = age.Negate();
        if (age.TotalMinutes < 1) return L.T("birkaç saniye");
        if (age.TotalHours < 1) return L.T($"{(int)age.TotalMinutes} dakika");
        if (age.TotalDays < 1) return L.T($"{(int)age.TotalHours} saat");
        if (age.TotalDays < 30) return L.T($"{(int)age.TotalDays} gün");
        if (age.TotalDays < 365) return L.T($"{(int)(age.TotalDays / 30)} ay");
        return L.T($"{(int)(age.TotalDays / 365)} yıl");
    }

    /// <summary>"az önce", "3 gün önce", or "2 saat sonra" for a time ahead of <paramref name="now"/>.</summary>
    public static string Relative(DateTimeOffset at, DateTimeOffset? now = null)
    {
        var diff = (now ?? DateTimeOffset.Now) - at;
        if (diff.Duration() < TimeSpan.FromMinutes(1)) return L.T("az önce");
        return diff > TimeSpan.Zero ? L.T($"{Age(diff)} önce") : L.T($"{Age(diff)} sonra");
    }

    /// <summary>Relative time, or <paramref name="fallback"/> when there is none.</summary>
    public static string RelativeAgo(DateTimeOffset? at, string fallback) => at is { } value ? Relative(value) : fallback;
}
