using System.Collections.Generic;
using System.Linq;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>Tek bir kayit hedefinin (manifest dosyasi ya da kayit defteri anahtari) durumu.</summary>
public sealed record RegistrationTargetStatus(
    string Id,
    IReadOnlyList<string> Browsers,
    string Location,
    RegistrationState State,
    string? Detail = null);

/// <summary>Kurma/kaldirma sonucu: hedeflerin durumu ve degistirilen hedef sayisi.</summary>
public sealed record RegistrationReport(IReadOnlyList<RegistrationTargetStatus> Targets, int Changed)
{
    /// <summary>Basarisiz hedefler, "konum: ayrinti" biciminde.</summary>
    public IReadOnlyList<string> Errors =>
        [.. Targets.Where(t => t.State == RegistrationState.Failed).Select(t => $"{t.Location}: {t.Detail}")];

    /// <summary>
    /// A report counts as successful when no target is Failed; Skipped and Outdated targets do not
    /// count against it.
    /// </summary>
    public bool Success => Errors.Count == 0;

    /// <summary>Kayitli hedeflerin tarayicilari (tekrarsiz).</summary>
    public IReadOnlyList<string> RegisteredBrowsers =>
        [.. Targets.Where(t => t.State == RegistrationState.Registered).SelectMany(t => t.Browsers).Distinct()];
}
