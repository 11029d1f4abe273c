namespace Vallevan.Windows.Removal;

/// <summary>What <see cref="ProgramResolver"/> made of an argument: a target, or why there is none.</summary>
public sealed record ResolveResult(RemovalTarget? Target, ResolveFailure? Failure, string? Message)
{
    public bool Success => Target is not null;

    public static ResolveResult Ok(RemovalTarget target) => new(target, null, null);

    public static ResolveResult Fail(ResolveFailure failure, string message) => new(null, failure, message);
}
