/*
 * Shared vector paths for the download page's buttons and items, parsed once into StreamGeometry
 * objects when the class is first used so views can reference them without building geometry
 * again.
 */
using Avalonia.Media;

namespace Vallevan.App.Resources;

/// İndirilenler sayfasının simge yolları.
public static class DownloadIcons
{
    /// <summary>
    /// Each geometry is built from its path string in the static initializer, so a malformed string
    /// would fail the first access to the class rather than a single icon.
    /// </summary>
    public static readonly StreamGeometry Pause = StreamGeometry.Parse("M14,19H18V5H14M6,19H10V5H6V19Z");
    public static readonly StreamGeometry Play = StreamGeometry.Parse("M8,5.14V19.14L19,12.14L8,5.14Z");
    public static readonly StreamGeometry Stop = StreamGeometry.Parse("M18,18H6V6H18V18Z");
    public static readonly StreamGeometry Link = StreamGeometry.Parse("M3.9,12C3.9,10.29 5.29,8.9 7,8.9H11V7H7A5,5 0 0,0 2,12A5,5 0 0,0 7,17H11V15.1H7C5.29,15.1 3.9,13.71 3.9,12M8,13H16V11H8V13M17,7H13V8.9H17C18.71,8.9 20.1,10.29 20.1,12C20.1,13.71 18.71,15.1 17,15.1H13V17H17A5,5 0 0,0 22,12A5,5 0 0,0 17,7Z");
    public static readonly StreamGeometry Video = StreamGeometry.Parse("M17,10.5V7A1,1 0 0,0 16,6H4A1,1 0 0,0 3,7V17A1,1 0 0,0 4,18H16A1,1 0 0,0 17,17V13.5L21,17.5V6.5L17,10.5Z");
    public static readonly StreamGeometry FileOpen = StreamGeometry.Parse("M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M18,20H6V4H13V9H18V20M10,19L12,15H9V10H15V15L13,19H10Z");
}
