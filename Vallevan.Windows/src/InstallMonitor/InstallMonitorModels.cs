using Vallevan.Core.Journal;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>Kurulum izleme ilerleme olayı.</summary>
/// <param name="Stage">Kurulumun şu anki aşaması.</param>
/// <param name="Text">Aşamayı bildiren satırın metni.</param>
public sealed record InstallMonitorProgress(InstallMonitorStage Stage, string Text);

/// <param name="Success">İzlenen kurulum başarılı mı.</param>
/// <param name="Message">Sonucu anlatan ileti.</param>
/// <param name="Log">Kurulum kaydı; başarısız sonuçta <c>null</c>.</param>
/// <param name="Run">Kurulum programının çalıştırılmasının sonucu.</param>
/// <param name="Changes">Kurulumun yaptığı değişiklikler.</param>
public sealed record InstallMonitorResult(
    bool Success,
    string Message,
    InstallLog? Log,
    InstallerRun? Run,
    InstallChanges? Changes)
{
    /// <summary>
    /// A failed result never carries a log, but it can still keep the run and any changes seen.
    /// </summary>
    public static InstallMonitorResult Fail(string message, InstallerRun? run = null, InstallChanges? changes = null) =>
        new(Success: false, message, Log: null, run, changes);
}
