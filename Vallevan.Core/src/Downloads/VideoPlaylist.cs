using System.Collections.Generic;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Item in een afspeellijst.
/// </summary>
/// <param name="Id">Identificatie van het item.</param>
/// <param name="Title">Titel van het item.</param>
/// <param name="Url">De bron-URL van het item.</param>
/// <param name="Duration">Duur in seconden (of <c>null</c>).</param>
public sealed record PlaylistEntry(string Id, string Title, string Url, double? Duration);

/// <summary>
/// Afspeellijst met identificatie, titel en items.
/// </summary>
public sealed record VideoPlaylist(string Id, string Title, IReadOnlyList<PlaylistEntry> Entries);
