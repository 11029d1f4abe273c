namespace Vallevan.Core.Modules;

/// <summary>One thing a module found: what it is, how big, and whether it can be fixed.</summary>
public sealed record Finding
{
    public string Id { get; init; } = "";
    public required string ModuleId { get; init; }
    public string Group { get; init; } = "";
    public required string Title { get; init; }
    public string Detail { get; init; } = "";
    public string? Path { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>How many items the finding stands for; a count of 1 is not shown.</summary>
    public int ItemCount { get; init; } = 1;
    public IReadOnlyList<string> Items { get; init; } = [];
    public DateTimeOffset? Timestamp { get; init; }
    public Severity Severity { get; init; } = Severity.Info;
    public bool CanFix { get; init; } = true;
    public bool SelectedByDefault { get; init; } = true;
    public bool RequiresElevation { get; init; }
    public bool SafeToAutoApply { get; init; }
    public bool PersonalData { get; init; }
    public bool DeferInAutoCare { get; init; }
    public bool AcknowledgeAsNoUpdate { get; init; }

    /// <summary>Module-specific data the module reads back when fixing.</summary>
    public object? Payload { get; init; }

    /// <summary>Steps for the user when the finding can't be fixed automatically.</summary>
    public string? ManualSteps { get; init; }
    public string? AcknowledgeLabel { get; init; }
    public int? AcknowledgeForDays { get; init; }
}
