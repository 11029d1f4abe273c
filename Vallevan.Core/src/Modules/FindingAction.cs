namespace Vallevan.Core.Modules;

/// <summary>An action offered on a finding beside "fix".</summary>
public sealed record FindingAction(string Id, string Label, bool IsDestructive = false, bool RequiresElevation = false)
{
    public enum ActionRole { Primary, Secondary }

    public ActionRole? Role { get; init; }

    /// <summary>Asked before a non-destructive action runs.</summary>
    public string? Confirmation { get; init; }

    /// <summary>Findings the action fixes through the module's fix path.</summary>
    public IReadOnlyList<string>? FixFindingIds { get; init; }

    /// <summary>Page key the App opens instead of running the action.</summary>
    public string? NavigateTo { get; init; }

    /// <summary>The path the user chose for a <see cref="SaveFile"/> action.</summary>
    public string? TargetPath { get; init; }

    /// <summary>When set, the App asks where to save before running the action.</summary>
    public SaveFileRequest? SaveFile { get; init; }

    public sealed record SaveFileRequest(string Title, string Explanation, string SuggestedFileName, string FileTypeName, string Extension);
}
