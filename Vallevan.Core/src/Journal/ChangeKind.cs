using System.Text.Json.Serialization;

namespace Vallevan.Core.Journal;

/// <summary>What kind of change a journal entry records.</summary>
public enum ChangeKind
{
    /// <summary>
    /// One value per kind of system area a journal entry can change.
    /// </summary>
    Setting,

    Files,

    Package,

    Service,

    Startup,

    Registry,

    Network,

    Other,

    /// <summary>Overwritten and deleted beyond recovery (shredding); the CLI and the app journal it.</summary>
    Destroyed,
}
