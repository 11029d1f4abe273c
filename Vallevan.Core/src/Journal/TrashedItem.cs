namespace Vallevan.Core.Journal;

/// <summary>
/// Where a trashed item ended up, as far as the platform can say — the entry needed to put it back.
/// Nothing about <em>how</em> to restore it; that is left to whatever restores.
/// </summary>
public sealed record TrashedItem(string OriginalPath, DateTimeOffset At, string? TrashInfoPath = null);
