namespace Vallevan.Core.Update;

/// <summary>Outcome of an install; RelaunchPath and RelaunchNow say whether the caller should start the new version.</summary>
public sealed record UpdateInstallResult(bool Success, string Message, string? RelaunchPath, bool RelaunchNow)
{
    public static UpdateInstallResult Fail(string message) => new(false, message, null, false);
}
