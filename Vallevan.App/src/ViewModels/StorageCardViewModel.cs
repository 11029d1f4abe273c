/*
 * Turns one volume into the texts and flags of a dashboard disk card, computing each value on read
 * from the volume.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>One disk-usage card of the dashboard (the names the storage-card template binds).</summary>
public sealed class StorageCardViewModel(VolumeInfo volume)
{
    public string Label => string.IsNullOrEmpty(volume.Name) ? volume.MountPoint : volume.Name;
    public string Path => volume.MountPoint;
    /// <summary>
    /// Rounded to one decimal for the bar, shown whole in texts: 0.8734 gives 87.3 and "%87".
    /// IsWarning starts at 85% used, IsCritical at 95%, where both are true.
    /// </summary>
    public double UsagePercent => Math.Round(volume.UsedFraction * 100, 1);
    public string PercentText => L.T($"%{UsagePercent:0}");
    public string UsageText => L.T($"{SizeFormatter.Format(volume.UsedBytes)} / {SizeFormatter.Format(volume.TotalBytes)}");
    public string DetailText => L.T($"{SizeFormatter.Format(volume.FreeBytes)} boş · {volume.FileSystem}");
    public string UsageSummary => L.T($"{Label}: %{UsagePercent:0} dolu, {SizeFormatter.Format(volume.FreeBytes)} boş");
    public bool IsWarning => volume.UsedFraction >= 0.85;
    public bool IsCritical => volume.UsedFraction >= 0.95;
}
