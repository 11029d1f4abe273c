namespace Vallevan.Linux.Modules;

/// <summary>Bir dosyanın değiştirilmeden önceki hâli.</summary>
public sealed record FileSnapshot(string Path, bool Existed, string? Content, bool Root);
