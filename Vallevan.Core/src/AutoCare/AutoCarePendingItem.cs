namespace Vallevan.Core.AutoCare;

/// <summary>İnsan onayı bekleyen bulgu, <see cref="Key"/> ile benzersiz.</summary>
public sealed record AutoCarePendingItem(
    string Key,
    string ModuleId,
    string ModuleName,
    string Title,
    string Detail,
    long SizeBytes,
    AutoCareReason Reason,
    DateTimeOffset FirstSeen);
