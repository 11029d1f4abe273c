namespace Vallevan.Linux.Modules;

/// <summary>
/// The refresh-control state of a snap. A snap can be held forever or held until a specific
/// date, both meaning updates won't be applied automatically.
/// </summary>
/// <param name="Held">True if the snap is held.</param>
/// <param name="Until">
/// The held-until date. Null when the snap isn't held, or when it is held forever.
/// Check <see cref="IsForever"/> via the state instead.
/// </param>
public sealed record SnapHoldState(bool Held, DateTimeOffset? Until)
{
	/// <summary>
	/// Shared instance for a snap with no hold, and also the value a held-until state leaves when
	/// no date applies; Held false means Until is ignored.
	/// </summary>
	public static readonly SnapHoldState None = new(false, null);
	/// <summary>
	/// Held with no Until date; IsForever is true only for this shape.
	/// </summary>
	public static readonly SnapHoldState Forever = new(true, null);

	/// <summary>True if the snap is held with no expiry date.</summary>
	public bool IsForever => Held && Until == null;
}

/// <summary>
/// What <c>snap refresh --time</c> reports: the refresh <c>timer</c> schedule, the last time
/// the snap was actually refreshed, the next scheduled refresh, and hold state.
/// </summary>
public sealed record SnapRefreshInfo(
	string Timer,
	DateTimeOffset? Last,
	DateTimeOffset? Next,
	SnapHoldState Hold);

/// <summary>One row of <c>snap list</c> output.</summary>
/// <param name="Revision">The installed revision.</param>
public sealed record SnapListEntry(
	string Name, string Version, string Revision, string Tracking, string Publisher, string Notes)
{
	/// <summary>
	/// The note flags as a list, comma-split. <c>snap list</c> can combine notes
	/// (e.g. <c>held,classic</c>); a naive <c>== "held"</c> misses those.
	/// </summary>
	public IReadOnlyList<string> NoteList =>
		Notes == "-"
			? Array.Empty<string>()
			: Notes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	/// <summary>
	/// Matching is ordinal and whole-token, so "held" must appear as its own comma-separated note;
	/// a note like "heldx" or "Held" does not count, and "-" (no notes) gives an empty list.
	/// </summary>
	public bool IsHeld => NoteList.Contains("held", StringComparer.Ordinal);
	public bool IsClassic => NoteList.Contains("classic", StringComparer.Ordinal);
}

/// <summary>
/// A snap's hold state captured before a hold action, so rollback can restore the exact prior
/// hold state rather than a guess based on the desired action.
/// </summary>
public sealed record SnapHoldUndo(string Snap, string Action, bool WasHeld, DateTimeOffset? WasUntil);
