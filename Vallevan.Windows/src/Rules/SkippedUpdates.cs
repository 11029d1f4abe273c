namespace Vallevan.Windows.Rules;

/// <summary>Whether an offered version was skipped; a newer version is offered again.</summary>
public static class SkippedUpdates
{
    public static bool IsSkipped(IReadOnlyList<SkippedUpdate> skipped, string id, string? version)
        => !string.IsNullOrEmpty(version) && skipped.Any(s =>
            s.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && s.Version == version);
}
