/*
 * Builds the display objects the disk map screen binds to: rows for folders, files and a lumped
 * remainder, the scan roots, path crumbs and legend entries, plus the shared palette. Factory
 * methods turn DiskMapNode, DiskMapFile and VolumeInfo into ready text, percentages and brushes
 * when the object is created, so every value except IsSelected is fixed afterwards. Row colors
 * come from DiskMapPalette: ForFolder takes the color the caller passes in, ForFile picks one by
 * file kind, and ForOtherFiles uses Rest. Each row's percentage is measured against a parent byte
 * total that the caller supplies.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.DiskMap;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Haritada bir satır: klasör, dosya ya da kalan dosyalar.
/// </summary>
public partial class DiskMapEntryViewModel : ViewModelBase
{
    /// <summary>
    /// IsSelected is the only mutable state on a row; the toolkit's source generator creates the
    /// IsSelected property with change notification.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    private DiskMapEntryViewModel(
        DiskMapEntryKind kind,
        string name,
        string? path,
        long bytes,
        long parentBytes,
        Color color,
        string detail,
        string? protectedReason,
        DiskMapNode? node = null,
        DiskMapFile? file = null)
    {
        Kind = kind;
        Name = name;
        Path = path;
        Bytes = bytes;
        Color = color;
        // The brush is built once from the color, so bindings reuse the same instance instead of
        // creating a new one on each read.
        SwatchBrush = new SolidColorBrush(color);
        DetailText = detail;
        // A protection reason passed in for a remainder row is discarded, so its ProtectedToolTip
        // stays empty.
        ProtectedReason = kind == DiskMapEntryKind.OtherFiles ? null : protectedReason;
        Node = node;
        File = file;

        // A parent of zero or less gives 0 instead of dividing by zero, and the clamp caps a child
        // larger than its parent at 100. For example, 300 of 1200 bytes gives a fraction of 0.25
        // and a Percent of 25.
        var fraction = parentBytes <= 0 ? 0d : Math.Clamp((double)bytes / parentBytes, 0d, 1d);
        Percent = fraction * 100d;
        PercentText = SizeFormatter.Percent(fraction);
    }

    public static DiskMapEntryViewModel ForFolder(
        DiskMapNode node,
        long parentBytes,
        Color color,
        string? protectedReason)
    {
        // The file count is always shown, even when it is zero. Folder and unreadable counts are
        // added only when above zero, and all parts are joined with " · ".
        var parts = new List<string>
        {
            L.T($"{Count(node.FileCount)} dosya"),
        };
        if (node.FolderCount > 0) parts.Add(L.T($"{Count(node.FolderCount)} klasör"));
        if (node.UnreadableCount > 0) parts.Add(L.T($"{Count(node.UnreadableCount)} okunamadı"));

        return new DiskMapEntryViewModel(
            DiskMapEntryKind.Folder,
            node.Name,
            node.FullPath,
            node.Bytes,
            parentBytes,
            color,
            string.Join(" · ", parts),
            protectedReason,
            node: node);
    }

    public static DiskMapEntryViewModel ForFile(
        DiskMapFile file,
        long parentBytes,
        string? protectedReason,
        string? location = null)
    {
        // The kind is derived from the file name alone. It selects both the palette color and the
        // kind's display name.
        var kind = FileKinds.Of(file.Name);

        // The detail line shows only the local date; ModifiedText below also carries the time.
        var detail = L.T($"{FileKinds.DisplayName(kind)} · {file.LastWriteUtc.ToLocalTime():dd.MM.yyyy}");
        if (file.IsHardLinked)
        {
            // Sabit bağlı dosyayı silmek, diğer bağlar durdukça alanı boşaltmaz.
            detail += " · " + L.T($"{file.LinkCount} sabit bağ");
        }

        return new DiskMapEntryViewModel(
            DiskMapEntryKind.File,
            file.Name,
            file.Path,
            file.Bytes,
            parentBytes,
            DiskMapPalette.File(kind),
            detail,
            protectedReason,
            file: file)
        {
            FileKind = kind,
            ModifiedText = L.T($"{file.LastWriteUtc.ToLocalTime():dd.MM.yyyy HH:mm}"),
            // Aynı dosya adının farklı klasörlerden gelmiş hangisi olduğunu ancak konum söyler.
            LocationText = location,
        };
    }

    /// <summary>
    /// When listed is true, the row stands for small files that were not listed one by one;
    /// otherwise it stands for the folder's files as a whole. With no path, CanReveal and CanTrash
    /// are both false.
    /// </summary>
    public static DiskMapEntryViewModel ForOtherFiles(long bytes, int count, long parentBytes, bool listed) =>
        new(
            DiskMapEntryKind.OtherFiles,
            listed ? L.T($"{Count(count)} küçük dosya daha") : L.T($"{Count(count)} dosya"),
            null,
            bytes,
            parentBytes,
            DiskMapPalette.Rest,
            listed ? L.T("Tek tek listelenmeyen küçük dosyalar") : L.T("Bu klasördeki dosyalar"),
            null);

    public DiskMapEntryKind Kind { get; }
    public string Name { get; }
    public string? Path { get; }
    public long Bytes { get; }
    public string SizeText => SizeFormatter.Format(Bytes);
    public Color Color { get; }
    public IBrush SwatchBrush { get; }
    public string DetailText { get; }
    public double Percent { get; }
    public string PercentText { get; }
    public DiskMapNode? Node { get; }
    public DiskMapFile? File { get; }
    public FileKind FileKind { get; private init; }
    public string? LocationText { get; private init; }
    public string? ModifiedText { get; private init; }
    public string? ProtectedReason { get; }

    public bool IsFolder => Kind == DiskMapEntryKind.Folder;
    public bool IsFile => Kind == DiskMapEntryKind.File;
    public bool IsOther => Kind == DiskMapEntryKind.OtherFiles;
    /// <summary>
    /// True only for folder rows whose node reports at least one unreadable item; file and
    /// remainder rows have no Node.
    /// </summary>
    public bool IsUnreadable => Node is { UnreadableCount: > 0 };
    public bool CanReveal => Path is not null;
    /// <summary>
    /// For rows with a path, CanTrash and IsProtected are mutually exclusive; rows without a path
    /// are neither.
    /// </summary>
    public bool CanTrash => Path is not null && ProtectedReason is null;
    public bool IsProtected => Path is not null && ProtectedReason is not null;
    public string ProtectedToolTip => ProtectedReason is not null
        ? L.T($"Korunuyor: {ProtectedReason}")
        : "";

    /// <summary>Ekran okuyucu ekrandaki daire grafiği kavrayamaz, diğer satırlar gibi okur.</summary>
    public string AccessibleName => $"{Name}, {SizeText}, {PercentText} · {DetailText}";
    public string AccessibleHelp => IsFolder ? L.T("Klasörün içine girer") : L.T("Haritada seçer");
    public string RevealName => L.T($"Klasörde göster: {Name}");
    public string TrashName => L.T($"Çöp kutusuna taşı: {Name}");

    /// <summary>
    /// Counts use the N0 format through L.Number, so thousands are grouped.
    /// </summary>
    internal static string Count(long n) => L.Number(n, "N0");
}

/// <summary>
/// Haritanın taradığı taban: ev dizini, bir bölüm ya da seçilen klasör.
/// </summary>
public sealed class DiskMapRootViewModel
{
    private DiskMapRootViewModel(string name, string path, string detail, double? usedFraction, bool isCustom)
    {
        Name = name;
        Path = path;
        Detail = detail;
        IsCustom = isCustom;
        // Only ForVolume supplies a used fraction. Home and folder roots leave HasUsage false and
        // UsedPercent at zero.
        if (usedFraction is { } fraction)
        {
            HasUsage = true;
            UsedPercent = Math.Round(fraction * 100d, 1);
            // A fraction of 0.90 or more is critical, and 0.75 up to 0.90 is a warning. For
            // example, 0.82 gives a UsedPercent of 82.0 with IsWarning true.
            IsCritical = fraction >= 0.90;
            IsWarning = !IsCritical && fraction >= 0.75;
        }
    }

    public static DiskMapRootViewModel ForHome(string home) =>
        new(L.T("Ev dizini"), home, home, null, false);

    public static DiskMapRootViewModel ForVolume(VolumeInfo v)
    {
        var name = v.Name == v.MountPoint ? v.MountPoint : v.Name;
        // Bağlama noktası ikinci satıra düşmeden seçilmiş diskin neresi olduğunu söylemez.
        var detail = L.T($"{v.MountPoint} · {SizeFormatter.Format(v.UsedBytes)} / {SizeFormatter.Format(v.TotalBytes)} dolu · {v.FileSystem}");
        return new DiskMapRootViewModel(name, v.MountPoint, detail, v.UsedFraction, false);
    }

    public static DiskMapRootViewModel ForFolder(string path) =>
        new(L.T("Seçilen klasör"), path, path, null, true);

    public string Name { get; }
    public string Path { get; }
    public string Detail { get; }
    public bool IsCustom { get; }
    public bool HasUsage { get; }
    public double UsedPercent { get; }
    public bool IsWarning { get; }
    public bool IsCritical { get; }

    /// <summary>
    /// When the name equals the path, as for a volume named by its mount point, the title shows it
    /// only once.
    /// </summary>
    public string Title => Name == Path ? Name : $"{Name} — {Path}";
}

/// <summary>
/// Yol çubuğunda bir basamak.
/// </summary>
public sealed class DiskMapCrumbViewModel
{
    public DiskMapCrumbViewModel(DiskMapNode node, string label, bool isLast)
    {
        Node = node;
        Label = label;
        IsLast = isLast;
    }

    public DiskMapNode Node { get; }
    public string Label { get; }
    public bool IsLast { get; }
    /// <summary>
    /// A separator follows every crumb except the last.
    /// </summary>
    public bool ShowSeparator => !IsLast;
}

/// <summary>
/// Pairs a legend label with a brush built from the same palette color that is used for drawing.
/// </summary>
public sealed class DiskMapLegendItem
{
    public DiskMapLegendItem(string name, Color color)
    {
        Name = name;
        Brush = new SolidColorBrush(color);
    }

    public string Name { get; }
    public IBrush Brush { get; }
}

/// <summary>Parçaları ve renkleri tek yerde tutar; lejantın anlattığı şeyle çizilen şey ayrışmaz.</summary>
internal static class DiskMapPalette
{
    // Klasör boyutları için sabit ve belirgin bir dizi.
    private static readonly Color[] Folders = new[]
    {
        "#3E7CB1", "#E08A3C", "#4FA06B", "#C4524E", "#8A6BBE",
        "#3AA3A0", "#C9A227", "#D0739E", "#7F8C4D", "#8C6D5A",
    }.Select(Color.Parse).ToArray();

    // Alt klasörler, üst klasör renginin açık tonlarıyla sırayla çizilir.
    private static readonly double[] Tints = { 0.14, 0.30, 0.22, 0.38, 0.08, 0.26 };

    /// <summary>
    /// The index wraps modulo the ten colors, so index 12 reuses the third color.
    /// </summary>
    public static Color Folder(int index) => Folders[index % Folders.Length];

    /// <summary>
    /// Mixes the parent toward white by a cycling tint. For example, index 7 uses Tints[1], so each
    /// channel moves 30% of the way to 255.
    /// </summary>
    public static Color Shade(Color parent, int index) =>
        Mix(parent, Colors.White, Tints[index % Tints.Length]);

    // Aynı klasörün ham dosyaları: ayrı bir palet yok; üst rengin koyusu olarak okunur.
    public static Color FilesOf(Color parent) => Mix(parent, Colors.Black, 0.25);

    /// <summary>
    /// Kinds without a listed case fall back to one neutral color.
    /// </summary>
    public static Color File(FileKind kind) => kind switch
    {
        FileKind.Image => Color.Parse("#B9A6DB"),
        FileKind.Video => Color.Parse("#8FCFCB"),
        FileKind.Audio => Color.Parse("#E6A9C4"),
        FileKind.Archive => Color.Parse("#F0BC8A"),
        FileKind.Program => Color.Parse("#E09A96"),
        FileKind.Document => Color.Parse("#9DBEDD"),
        FileKind.Code => Color.Parse("#AAB6C6"),
        FileKind.DiskImage => Color.Parse("#C4AE9F"),
        _ => Color.Parse("#C3CBC7"),
    };

    public static readonly Color Rest = Color.Parse("#9AA5A0");

    /// <summary>
    /// Linear interpolation on each RGB channel, rounded to a byte. The alpha channel is dropped,
    /// so the result is always opaque. For example, a red value of 100 mixed toward black at 0.25
    /// becomes 75.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
}
