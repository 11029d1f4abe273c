using System.Text.Json.Serialization;

namespace Vallevan.Core.Startup;

/// <summary>
/// What the watch remembers: every entry key seen so far, the new ones still waiting to be looked
/// at, and when it last checked (null: no baseline yet).
/// </summary>
public sealed record StartupWatchState(IReadOnlyList<string> Known, IReadOnlyList<StartupWatchPending> Pending, DateTimeOffset? CheckedAt)
{
    public static StartupWatchState Empty { get; } = new([], [], null);

    /// <summary>A baseline has been taken; from then on new entries are reported.</summary>
    [JsonIgnore]
    public bool Initialized => CheckedAt is not null;
}
