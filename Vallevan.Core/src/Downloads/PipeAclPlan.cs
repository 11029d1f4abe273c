namespace Vallevan.Core.Downloads;

/// <summary>Platform-neutral access plan of the download pipe: its owner and its rules.</summary>
public sealed record PipeAclPlan(string OwnerSid, IReadOnlyList<PipeAclEntry> Entries);
