namespace Vallevan.Windows.Removal;

/// <summary>
/// The undoable part of a removal run — the backups of every registry
/// value and scheduled task it deleted.
/// </summary>
/// <param name="Registry">
/// One backup-file reference per registry value deleted.
/// </param>
/// <param name="Tasks">
/// One backup-file reference per scheduled task deleted.
/// </param>
public sealed record RemovalUndo(List<RegistryBackupRef> Registry, List<TaskBackupRef> Tasks);
