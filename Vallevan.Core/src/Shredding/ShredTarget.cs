namespace Vallevan.Core.Shredding;

/// <summary>One planned item: a file, or a folder with the files and bytes under it.</summary>
public sealed record ShredTarget(string Path, bool IsDirectory, int Files, long Bytes);
