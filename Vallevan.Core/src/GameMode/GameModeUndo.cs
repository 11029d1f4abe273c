namespace Vallevan.Core.GameMode;

/// <summary>Journal undo record of a turn-on: the session's start, so undo only ends that session.</summary>
public sealed record GameModeUndo(DateTimeOffset? Since);
