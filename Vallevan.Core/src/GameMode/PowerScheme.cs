namespace Vallevan.Core.GameMode;

/// <summary>One power plan as the OS lists it.</summary>
public sealed record PowerScheme(string Guid, string Name, bool Active);
