namespace Vallevan.Core.Shredding;

/// <summary>Refuses a path that must not be destroyed. Returns the refusal wording, or null
/// when the path may be destroyed.</summary>
public interface IShredGuard
{
    /// <summary>
    /// A non-null return means the item must be left untouched and reported as Refused.
    /// </summary>
    string? Refuse(string fullPath, bool isDirectory);
}

/// <summary>Hard-link count for a file, or null when it cannot be read.</summary>
public interface IShredPlatform
{
    /// <summary>
    /// A count above one means other names share the same data.
    /// </summary>
    int? HardLinkCount(string path);
}
