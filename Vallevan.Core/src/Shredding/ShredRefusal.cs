namespace Vallevan.Core.Shredding;

/// <summary>A given path that will not be touched, and why.</summary>
public sealed record ShredRefusal(string Path, string Reason);
