using Vallevan.Core.Platform;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Desktop search indexers that can be detected.
/// </summary>
public enum IndexerKind { LocalSearch, Tracker3, Baloo }

/// <summary>
/// OffByVallevan marks indexing this app turned off, apart from Off.
/// </summary>
public enum LinuxTrackingState { On, OffByVallevan, Off }

public enum BackupState { None, Stale, Ok }
