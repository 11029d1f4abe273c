namespace Vallevan.Core.Shredding;

/// <summary>
/// Final per-item outcome. Only Shredded means the data was destroyed.
/// </summary>
public enum ShredItemStatus
{
    /// <summary>The item was shredded.</summary>
    Shredded,

    /// <summary>Never touched; the guard refused the path.</summary>
    Refused,

    /// <summary>Could not be shredded.</summary>
    Failed,

    /// <summary>Cancel landed before this item ran.</summary>
    Skipped
}
