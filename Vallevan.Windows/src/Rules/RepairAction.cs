namespace Vallevan.Windows.Rules;

/// <summary>A button on a repair tool: runs the tool, or opens <paramref name="OpenTarget"/> when set.</summary>
public sealed record RepairAction(string Id, string Label, bool RequiresElevation, string? OpenTarget = null);
