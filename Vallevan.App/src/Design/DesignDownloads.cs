/*
 * Seeds the download store with five sample items for the design view: a running high-priority
 * file, a completed document, a failed encrypted HLS stream, a low-priority video and a scheduled,
 * speed-limited archive. Seeding happens only when the store's file is missing, so user changes
 * and an earlier seed are kept across launches.
 */
using Vallevan.Core.Downloads;

namespace Vallevan.App.Design;

/// <summary>
/// Tasarım görünümü için örnek indirme listesi. Kayıt dosyası zaten varsa dokunulmaz.
/// </summary>
public static class DesignDownloads
{
    public static void Seed(string configDir)
    {
        var store = new DownloadStore(configDir);
        // Only the file's presence is checked, so an existing file counts as seeded whatever its
        // contents.
        if (File.Exists(store.FilePath))
            return;

        // Timestamps are relative to now, so the items always look added minutes to hours ago,
        // with older items taking higher Order values.
        var now = DateTimeOffset.Now;
        // This directory only feeds Path.Combine for the sample paths; nothing is created on disk.
        const string dir = "/home/kullanici/İndirilenler";
        // The whole list goes to Save in one call.
        store.Save(
        [
            new DownloadItem
            {
                // Ids must stay unique in the list; this item shows 40% progress, 2,576,980,378 of
                // 6,442,450,944 bytes.
                Id = "ornek1",
                Url = "https://releases.ornek.org/ubuntu-26.04-desktop-amd64.iso",
                FileName = "ubuntu-26.04-desktop-amd64.iso",
                FilePath = Path.Combine(dir, "Programlar", "ubuntu-26.04-desktop-amd64.iso"),
                Category = "programlar",
                TotalBytes = 6_442_450_944, DownloadedBytes = 2_576_980_378,
                Status = DownloadStatus.Running, Priority = DownloadPriority.High,
                Source = DownloadSources.Browser, AddedAt = now.AddMinutes(-40),
                Order = 1, Resumable = true,
            },
            new DownloadItem
            {
                Id = "ornek2",
                Url = "https://ornek.org/belgeler/yillik-rapor.pdf",
                FileName = "yillik-rapor.pdf",
                FilePath = Path.Combine(dir, "Belgeler", "yillik-rapor.pdf"),
                Category = "belgeler",
                TotalBytes = 2_400_000, DownloadedBytes = 2_400_000,
                Status = DownloadStatus.Completed, Source = DownloadSources.Manual,
                AddedAt = now.AddHours(-2), CompletedAt = now.AddHours(-2).AddMinutes(1), Order = 2,
            },
            new DownloadItem
            {
                Id = "ornek3",
                Url = "https://cdn.ornek.org/konser/master.m3u8",
                Kind = DownloadKind.Hls,
                FileName = "konser.mp4", Status = DownloadStatus.Failed,
                Error = HlsDownloader.EncryptedMessage("AES-128"),
                Source = DownloadSources.Manual, AddedAt = now.AddHours(-3), Order = 3,
            },
            new DownloadItem
            {
                Id = "ornek4",
                Url = "https://video.ornek.org/izle/anadolu-belgeseli",
                Kind = DownloadKind.Video,
                Title = "Anadolu belgeseli",
                VideoQuality = "1080p",
                TotalBytes = 480_000_000, DownloadedBytes = 120_000_000,
                Status = DownloadStatus.Running, Priority = DownloadPriority.Low,
                Source = DownloadSources.Browser, AddedAt = now.AddHours(-4), Order = 4,
            },
            new DownloadItem
            {
                Id = "ornek5",
                Url = "https://yedek.ornek.org/arsiv/yedek.tar.gz",
                FileName = "yedek.tar.gz",
                Status = DownloadStatus.Running,
                Scheduled = true, Connections = 4, SpeedLimit = 512_000,
                TotalBytes = 9_800_000_000, DownloadedBytes = 900_000_000,
                Source = DownloadSources.Manual, AddedAt = now.AddHours(-5), Order = 5,
            },
        ]);
    }
}
