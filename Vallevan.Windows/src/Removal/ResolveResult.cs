namespace Vallevan.Windows.Removal;

/// <summary>What a removal argument named: the target, or why none could be taken (with the text to show).</summary>
public sealed record ResolveResult(RemovalTarget? Target, ResolveFailure? Failure, string? Message)
{
    public bool Success => Target is not null;

    public static ResolveResult Ok(RemovalTarget target) => new(target, null, null);

    public static ResolveResult Fail(ResolveFailure failure, string message) => new(null, failure, message);
}
