using Vallevan.Core.Downloads;
using Xunit;

namespace Vallevan.Tests.Downloads;

public sealed class DownloadRulesTests
{
    [Theory]
    // The page's name wins, made safe for every file system.
    [InlineData("rapor: 2026?.pdf", "attachment; filename=\"x.pdf\"", "https://o.test/a.pdf", null, "rapor_ 2026_.pdf")]
    // filename* (UTF-8, percent-encoded) wins over filename; a sent path keeps only its last part.
    [InlineData(null, "attachment; filename=\"yedek.zip\"; filename*=UTF-8''%C3%A7%C4%B1kt%C4%B1.zip", "https://o.test/indir?id=4", null,
        "çıktı.zip")]
    [InlineData(null, "attachment; filename=\"C:\\\\dir\\\\setup.exe\"", "https://o.test/indir", null, "setup.exe")]
    // Raw UTF-8 bytes read as Latin-1 by the header parser are mended.
    [InlineData(null, "attachment; filename=\"\u00c3\u00b6rnek.txt\"", "https://o.test/x", null, "örnek.txt")]
    // Without a header the address names the file; a name without an extension takes one from the type.
    [InlineData(null, null, "https://o.test/belgeler/yillik%20rapor", "application/pdf; charset=binary", "yillik rapor.pdf")]
    [InlineData(null, null, "https://o.test/", null, "indirme")]
    public void File_name_is_chosen_from_page_server_or_address(string? suggested, string? disposition, string url, string? type, string expected) =>
        Assert.Equal(expected, DownloadFileNames.Choose(suggested, DownloadFileNames.FixMojibake(disposition), new Uri(url), type));

    [Fact]
    public void Unique_name_numbers_before_the_whole_extension()
    {
        var taken = new HashSet<string> { Path.Combine("d", "yedek.tar.gz"), Path.Combine("d", "yedek (1).tar.gz") };
        Assert.Equal(Path.Combine("d", "yedek (2).tar.gz"), DownloadFileNames.Unique("d", "yedek.tar.gz", taken.Contains));
    }

    [Fact]
    public void Yt_dlp_formats_line_under_the_download_tag_gives_the_part_count() =>
        Assert.Equal(new YtDlpLine.Formats(2), YtDlpOutput.Parse("[download] Downloading 2 format(s): 137+140"));

    [Fact]
    public void Queue_starts_by_priority_within_free_slots_and_keeps_scheduled_ones_for_the_window()
    {
        var settings = new DownloadSettings { MaxConcurrent = 2, ScheduleEnabled = true, ScheduleStart = "22:00", ScheduleStop = "06:00" };
        DownloadItem Item(string id, DownloadStatus status, long order, DownloadPriority priority = DownloadPriority.Normal,
            bool scheduled = false) =>
            new() { Id = id, Status = status, Order = order, Priority = priority, Scheduled = scheduled };
        var items = new[]
        {
            Item("calisan", DownloadStatus.Running, 1),
            Item("eski", DownloadStatus.Queued, 2),
            Item("acil", DownloadStatus.Queued, 3, DownloadPriority.High),
            Item("gece", DownloadStatus.Scheduled, 0, DownloadPriority.High, scheduled: true),
        };

        // Noon: one slot free, the night download waits; the high priority one beats the older one.
        var noon = new TimeOnly(12, 0);
        Assert.Equal(["acil"], QueueRules.ToStart(items, settings, noon).Select(i => i.Id));
        Assert.Equal(DownloadStatus.Scheduled, QueueRules.WaitingStatus(items[3], settings, noon));
        // The window runs over midnight: 23:30 and 05:59 are in it, 06:00 is not.
        Assert.Equal(["gece"], QueueRules.ToStart(items, settings, new TimeOnly(23, 30)).Select(i => i.Id));
        Assert.True(QueueRules.InWindow(new TimeOnly(5, 59), settings.StartTime, settings.StopTime));
        Assert.False(QueueRules.InWindow(new TimeOnly(6, 0), settings.StartTime, settings.StopTime));
        // A running scheduled download is stopped once the window closes.
        var runningNight = Item("gece", DownloadStatus.Running, 0, scheduled: true);
        Assert.Single(QueueRules.ToStop([runningNight], settings, new TimeOnly(6, 0)));
    }
}
