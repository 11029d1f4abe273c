/*
 * Turns the options of the "kaldir" command into an Options record and a RemovalPreview into
 * indented text lines for the user to confirm. Parse returns either options or an error message,
 * never both. Describe builds a header from the preview's target, uninstaller and warnings, then
 * appends Plan's grouped listing of the prescan. Plan can also be called on its own with any
 * heading.
 */
using Vallevan.Core.Util;
using Vallevan.Windows.Rules;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Removal;

/// <summary>
/// vallevan-cli kaldir komutunun saf çekirdeği. Platform davranışı kabukta kalır.
/// </summary>
public static class RemovalCommandLine
{
    /// <summary>
    /// Seçenek dizisini okur: --evet onaydır, --sessiz sessiz çalışmayı, --zorla zorla kaldırmayı açar.
    /// Tek bir hedef yol alınır; bilinmeyen seçenek hatadır.
    /// </summary>
    public static (Options? Options, string? Error) Parse(IReadOnlyList<string> args)
    {
        string? target = null;
        bool apply = false, quiet = false, force = false;
        foreach (var a in args)
        {
            switch (a)
            {
                case "--evet":    apply = true; break;
                case "--sessiz":  quiet = true; break;
                case "--zorla":   force = true; break;
                default:
                    // Option matching is exact and case-sensitive, so "--Evet" is rejected here as
                    // an unknown option.
                    if (a.StartsWith("--", StringComparison.Ordinal))
                        return (null, L.T($"Bilinmeyen seçenek: {a}"));
                    // A blank or quote-only argument cleans to null and leaves target unset, so ["
                    // ", "a.exe"] still yields "a.exe" without this error.
                    if (target is not null) return (null, L.T("Tek bir program verin (yolu tırnak içinde yazın)."));
                    target = RemovalArguments.CleanTarget(a);
                    break;
            }
        }
        // With no usable path, the error doubles as a usage hint.
        return target is null
            ? (null, L.T("Kaldırılacak programın yolunu verin: vallevan-cli kaldir \"C:\\…\\program.exe\""))
            : (new Options(target, apply, quiet, force), null);
    }

    /// <summary>Seçimin ne kaldıracağı, tarama önizlemesiyle birlikte. Kullanıcının onaylayacağı metnin çekirdeği.</summary>
    public static IReadOnlyList<string> Describe(RemovalPreview p)
    {
        var t = p.Target;
        var lines = new List<string> { t.DisplayName };

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(t.Publisher)) meta.Add(t.Publisher);
        if (!string.IsNullOrWhiteSpace(t.Version))   meta.Add(L.T($"sürüm {t.Version}"));
        if (t.SizeBytes > 0)                          meta.Add(SizeFormatter.Format(t.SizeBytes));
        if (meta.Count > 0) lines.Add("  " + string.Join(" · ", meta));

        if (t.InstallFolder is { } folder) lines.Add("  " + L.T($"Klasör: {folder}"));
        // The uninstaller line is chosen in order: a known invocation, then a store app, otherwise
        // forced deletion. TrimEnd drops the trailing space when Arguments is empty.
        lines.Add("  " + (p.Invocation is { } inv
            ? L.T($"Kaldırıcı: {inv.File} {inv.Arguments}").TrimEnd()
            : t.Kind == RemovalTargetKind.StoreApp ? L.T("Kaldırıcı: Remove-AppxPackage")
            : L.T("Kaldırıcı yok: kalıntılar doğrudan silinir (zorla kaldırma).")));

        if (p.SharedRuntime) lines.Add("  " + L.T("Uyarı: ortak bir çalışma zamanı; başka programlar buna ihtiyaç duyabilir."));
        if (p.Elevation == ElevationDecision.Relaunch) lines.Add("  " + L.T("Yönetici izni gerekir."));

        // The empty line separates the target summary from the prescan listing.
        lines.Add("");
        lines.AddRange(Plan(p.Prescan, L.T("Şu an bulunanlar (kaldırıcı bir kısmını kendisi siler):")));
        return lines;
    }

    /// <summary>Bulguları insan okur biçimde, türlerine göre gruplanmış satırlara döker.</summary>
    public static IReadOnlyList<string> Plan(RemovalPlan plan, string heading)
    {
        var lines = new List<string>();
        if (plan.IsEmpty) lines.Add(L.T("Kalıntı bulunmadı."));
        else
        {
            // The total size is left out when it is zero, so an unsized plan shows only the item
            // count.
            var size = plan.TotalBytes > 0 ? " · " + SizeFormatter.Format(plan.TotalBytes) : "";
            lines.Add($"{heading} {L.T($"{plan.Items.Count} öğe")}{size}");
            // Groups follow the numeric order of RemovalItemKind. Items inside a group keep their
            // order in plan.Items, because GroupBy preserves source order.
            foreach (var g in plan.Items.GroupBy(i => i.Kind).OrderBy(g => g.Key))
            {
                lines.Add($"  {RemovalReport.GroupName(g.Key)}");
                foreach (var i in g)
                {
                    // Only registry values show a value name. An empty name is the key's default
                    // value.
                    var value = i.Kind == RemovalItemKind.RegistryValue
                        ? " → " + (string.IsNullOrEmpty(i.ValueName) ? L.T("(varsayılan)") : i.ValueName)
                        : "";
                    var size2 = i.SizeBytes > 0 ? $" ({SizeFormatter.Format(i.SizeBytes)})" : "";
                    lines.Add($"    {i.Location}{value}{size2}");
                    lines.Add($"      {i.Reason}");
                }
            }
        }
        // Skipped locations are listed even when the plan itself is empty.
        if (plan.Skipped.Count > 0)
        {
            lines.Add(L.T("Güvenlik için dokunulmayanlar:"));
            foreach (var s in plan.Skipped) lines.Add($"    {s.Location} — {s.Reason}");
        }
        return lines;
    }

    public sealed record Options(string Target, bool Apply, bool Quiet, bool Force);
}
