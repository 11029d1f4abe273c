namespace Vallevan.Windows.UpdateRemoval;

/// <summary>How removing one update ended; <paramref name="Method"/> is "wusa", "DISM" or null when nothing ran.</summary>
public sealed record UpdateRemovalResult(
    InstalledUpdate Update, UpdateRemovalStatus Status, bool RebootRequired, string Message, string? Method)
{
    public bool Success => Status == UpdateRemovalStatus.Removed;
}
