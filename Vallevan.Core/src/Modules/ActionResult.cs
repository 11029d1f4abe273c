namespace Vallevan.Core.Modules;

/// <summary>Outcome of a finding action.</summary>
public sealed record ActionResult(bool Success, string? Message, bool RescanSuggested = false)
{
    public static ActionResult Ok(string? message = null, bool rescanSuggested = false) => new(true, message, rescanSuggested);

    /// <summary>
    /// Results from Fail never suggest a rescan, unlike Ok, which can.
    /// </summary>
    public static ActionResult Fail(string message) => new(false, message);
}
