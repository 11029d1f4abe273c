namespace Vallevan.Core.Shredding;

/// <summary>Outcome for one path; <paramref name="Reason"/> says why it was not shredded.</summary>
public sealed record ShredItem(string Path, ShredItemStatus Status, string? Reason = null);
