namespace Vallevan.Core.Startup;

/// <summary>An autostart entry that appeared after the baseline and has not been acknowledged yet.</summary>
public sealed record StartupWatchPending(string Key, string Name, string? Publisher, string Source, string? Command, DateTimeOffset DetectedAt);
