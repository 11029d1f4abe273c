namespace Vallevan.Windows.Rules;

/// <summary>A runtime package Vallevan can install through winget by its fixed Microsoft id.</summary>
public sealed record RuntimeComponent(
    string Id, string Name, string WingetId, IReadOnlyList<string> ExtraArgs, string DownloadPage);
