namespace Vallevan.App.ViewModels;

/// <summary>A change auto care holds back until the user approves it (one row of the pending list).</summary>
public sealed record AutoCarePendingRow(string Key, string Title, string ModuleName, string Reason, string? SizeText);
