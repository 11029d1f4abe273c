namespace Vallevan.Windows.Rules;

/// <summary>One Visual C++ runtime as the registry (or its files) show it; Version null when unread.</summary>
public sealed record VcRuntimeState(bool Installed, string? Version);
