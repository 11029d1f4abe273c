namespace Vallevan.Windows.Rules;

/// <summary>
/// One group of privacy traces (a browser's cache, history, cookies… or a Windows trace):
/// the files under <paramref name="Sources"/>; <paramref name="LockingProcess"/> is the program
/// that keeps them open (cleaned only while it is closed), <paramref name="Profile"/> the browser
/// profile shown when there are several ("" otherwise).
/// </summary>
public sealed record PrivacyFileGroup(
    string Id, string Group, string Title, string Detail,
    IReadOnlyList<JunkSource> Sources, bool SelectedByDefault,
    string? LockingProcess = null, string Profile = "");
