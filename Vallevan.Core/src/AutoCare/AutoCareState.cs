using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.AutoCare;

/// <summary>
/// <c>otonom.json</c> — daemon ile ön panelin paylaştığı otonom bakım durumu.
/// </summary>
public sealed class AutoCareState
{
    public AutoCareRunSummary? LastRun         { get; set; }
    public DateTimeOffset?     RunningSince    { get; set; }

    /// <summary>Elle verilen tur talebi.</summary>
    public AutoCareTrigger? RequestedTrigger { get; set; }
    /// <summary>
    /// Set together with RequestedTrigger for a manual run request.
    /// </summary>
    public DateTimeOffset?  RequestedAt      { get; set; }

    /// <summary>En son düşük-disk koşusunun zamanı.</summary>
    public DateTimeOffset? LastLowDiskRun { get; set; }

    /// <summary>En son bellek temizliğinin zamanı.</summary>
    public DateTimeOffset? LastMemoryTrim { get; set; }

    public DateTimeOffset? SetupDeclinedAt { get; set; }
    public bool BackgroundHintShown { get; set; }

    /// <summary>
    /// Lists start empty so a JSON file without these properties still gives non-null collections.
    /// </summary>
    public List<AutoCarePendingItem> Pending { get; set; } = new();
    /// <summary>
    /// Pending entries are unique by Key.
    /// </summary>
    public List<string> Approved { get; set; } = new();
    public List<string> Declined { get; set; } = new();
}
