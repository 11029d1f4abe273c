using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Install-time "arrived together" evidence: a program installed together with another one.
/// <see cref="Proven"/> means the install log confirms it; without that it is only an inference from close
/// install timing.
/// </summary>
public sealed record BundleHint(string ProgramId, string With, BundleKind? Kind, bool Proven)
{
    /// <summary>The user-facing line, stating the provenance (never a bare claim).</summary>
    public string Text => Proven
        ? L.T($"Birlikte kuruldu: {With} kurulumuyla geldi (kurulum izlemesi)")
        : L.T($"Birlikte kurulmuş olabilir: {With} ile aynı anda kuruldu ({BundlewareRules.KindName(Kind)}); kurduğunuzu hatırlamıyorsanız kaldırmayı düşünün");
}
