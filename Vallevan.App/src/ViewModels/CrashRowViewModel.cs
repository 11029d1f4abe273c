namespace Vallevan.App.ViewModels;

/// <summary>One row in the crash log list.</summary>
public sealed record CrashRowViewModel(
    string Title,
    string Subtitle,
    string? Detail = null,
    string? Badge = null,
    bool IsWarning = false)
{
    /// <summary>True when Detail is non-empty, so XAML can bind without a converter.</summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>True when Badge is non-empty, so XAML can bind without a converter.</summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
}
