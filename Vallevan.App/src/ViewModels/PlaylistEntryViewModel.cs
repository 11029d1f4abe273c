/*
 * Wraps one playlist entry as a picker row, showing its title and formatted duration plus a
 * selection flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Downloads;

namespace Vallevan.App.ViewModels;

/// <summary>One row in the playlist picker.</summary>
public sealed partial class PlaylistEntryViewModel : ObservableObject
{
    public PlaylistEntryViewModel(PlaylistEntry entry)
    {
        Entry = entry;
        IsSelected = true;
    }

    public PlaylistEntry Entry { get; }

    public string Title { get { return Entry.Title; } }

    public string DurationText { get { return YtDlpJson.FormatDuration(Entry.Duration); } }

    /// <summary>
    /// The toolkit generates the public IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
