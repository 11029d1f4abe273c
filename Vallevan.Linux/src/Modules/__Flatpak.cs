using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Parsed Flatpak permissions of one app. Shape-only. Knows nothing about
/// which permissions matter.
/// </summary>
public sealed record FlatpakPermissions(
    IReadOnlyList<string> Filesystems,
    IReadOnlyList<string> Devices,
    IReadOnlyList<string> Sockets,
    IReadOnlyDictionary<string, string> SessionBus)
{
    /// <summary>
    /// One shared instance with no filesystems, devices, sockets or session-bus entries. Record
    /// equality compares these collections by reference, so a separately parsed app with no
    /// permissions is not equal to Empty; test the collections' counts rather than comparing with
    /// it.
    /// </summary>
    public static FlatpakPermissions Empty { get; } = new([], [], [], new Dictionary<string, string>());
}

/// <summary>
/// One flagged permission. Which permissions are risky is policy; this is shape.
/// </summary>
public sealed record FlatpakRisk(string Kind, string Item, string Label, bool Broad);

/// <summary>
/// One single permission narrowed or revoked, with its previous value for undo.
/// </summary>
public sealed record FlatpakOverrideChange(string Group, string Key, string Item, string Entry, string? Previous);

/// <summary>
/// One undoable narrow.
/// </summary>
public sealed record FlatpakRestoreEntry(string App, DateTimeOffset NarrowedAt, IReadOnlyList<FlatpakOverrideChange> Changes);

/// <summary>
/// An inspection result.
/// </summary>
public sealed record FlatpakPermissionCheck(
    string App,
    string? Installation,
    string? Name,
    IReadOnlyList<FlatpakRisk> Broad,
    bool NarrowedByVallevan);
