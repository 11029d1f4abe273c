namespace Vallevan.Windows.Modules;

/// <summary>A leftover directory.</summary>
/// <param name="Directory">Path to the leftover directory.</param>
/// <param name="LastWrite">Last-write timestamp of the directory.</param>
public sealed record FolderLeftover(string Directory, DateTimeOffset LastWrite);
