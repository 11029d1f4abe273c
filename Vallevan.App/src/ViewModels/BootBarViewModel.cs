namespace Vallevan.App.ViewModels;

/// <summary>One bar in the boot-time chart, ready for Avalonia data binding.</summary>
public sealed record BootBarViewModel(
    double Height,
    string Label,
    string ToolTip,
    bool Degraded,
    bool IsLast);
