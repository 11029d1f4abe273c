namespace Vallevan.Windows.Removal;

/// <summary>
/// One backup file a removal run created for a scheduled task before
/// deleting it.
/// </summary>
/// <param name="File">The backup file's name.</param>
/// <param name="TaskName">The scheduled task's full path.</param>
public sealed record TaskBackupRef(string File, string TaskName);
