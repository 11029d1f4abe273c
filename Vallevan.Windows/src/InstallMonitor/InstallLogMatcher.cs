using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// <para>
/// Bir kurulumda <i>hangi</i> programların eklendiğini bulur. Ölçüt <b>ne eklendiği</b>dir;
/// kurulum dosyasının adı değil.
/// </para>
/// <para>
/// Aday olabilmek için programın anahtarı ya kurulum sırasında eklenmiş olmalı (<i>eklenmiş</i>), ya da
/// hiç eklenen yoksa <c>DisplayVersion</c> değeri değiştirilmiş olmalı (<i>değiştirilmiş</i>).
/// Kurulum dosyasının adı adaylığı değiştirmez; yalnız adayları sıralamak için kullanılır.
/// </para>
/// </summary>
public static class InstallLogMatcher
{
    public static IReadOnlyList<LoggedProgram> Find(InstallChanges changes, IReadOnlyList<InstalledProgram> after, string installer)
    {
        var added = changes.AddedKeys.Select(k => k.Id).ToHashSet(StringComparer.Ordinal);
        // A program counts as direct when its own key was added, or when it sits under an added
        // key. The "\\" suffix stops "App" from matching "AppX".
        var direct = after.Where(p => added.Contains(new RegistryKeyRef(p.Root, p.Key).Id)
            // Eklenen bir anahtarın altındaki kayıtlar da bu kurulumun sayılır.
            || changes.AddedKeys.Any(k => k.Root == p.Root && p.Key.StartsWith(k.Key + "\\", StringComparison.OrdinalIgnoreCase))).ToList();

        var byDisplayVersion = new List<InstalledProgram>();
        // DisplayVersion changes are used only when nothing was added directly; an update then
        // shows up as a changed version.
        if (direct.Count == 0)
        {
            var changed = changes.ChangedValues
                .Where(v => v.Name.Equals("DisplayVersion", StringComparison.OrdinalIgnoreCase))
                .Select(v => new RegistryKeyRef(v.Root, v.Key).Id).ToHashSet(StringComparer.Ordinal);
            byDisplayVersion = after.Where(p => changed.Contains(new RegistryKeyRef(p.Root, p.Key).Id)).ToList();
        }

        // Direct candidates come first and are marked unchanged; version-matched ones are marked
        // changed.
        var candidates = Visible(direct, after).Select(p => (p, changed: false))
            .Concat(Visible(byDisplayVersion, after).Select(p => (p, changed: true))).ToList();

        // Kurulum dosyasının adı, adayları sıralamak için bir ipucudur.
        var hint = NameForms.Normalize(InstallLogMatcher.StripVersion(WinPath.FileName(installer)));

        return candidates
            // Ada en çok benzeyen önce, sonra boyutu büyük olan; eşitlikte sıra kararsız olmasın diye ada bak.
            .OrderByDescending(x => InstallLogMatcher.Similarity(x.p, hint)).ThenByDescending(x => x.p.SizeBytes).ThenBy(x => x.p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(x => LoggedProgram.From(x.p, x.changed))
            .ToList();
    }

    /// <summary>
    /// Üst anahtar adı taşıyan bir kayıt, üst programı bulunursa onun yerine gösterilir. Bulunamayan bir
    /// sistem bileşeni, listede görünür bir program varsa atlanır. Her program bir kez döner.
    /// </summary>
    static IEnumerable<InstalledProgram> Visible(IReadOnlyList<InstalledProgram> programs, IReadOnlyList<InstalledProgram> all)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordinary programs are handled before components and children, so the skip test below and
        // the seen set prefer them.
        foreach (var p in programs.OrderBy(x => x.IsSystemComponent || x.ParentKeyName is not null))
        {
            var shown = p;
            InstalledProgram? up = null;
            if (p.ParentKeyName is { } parent)
                up = all.FirstOrDefault(x => x.KeyName.Equals(parent, StringComparison.OrdinalIgnoreCase) && x.ParentKeyName is null);

            if (up is not null) shown = up;
            else if (p.IsSystemComponent && programs.Any(x => !x.IsSystemComponent && x.ParentKeyName is null)) continue;

            // Parent substitution can map several children to one program; the set returns it only
            // once.
            if (seen.Add(shown.Id)) yield return shown;
        }
    }

    /// <summary>
    /// Dosya adından uzantıyı, rakam içeren parçaları ve kurulum kelimelerini atar. Geriye bir şey
    /// kalmazsa uzantısız adı döndürür.
    /// </summary>
    public static string StripVersion(string fileName)
    {
        var withoutExt = fileName;
        var dot = withoutExt.LastIndexOf('.');
        // dot > 0 keeps a name that begins with '.' whole.
        if (dot > 0) withoutExt = withoutExt[..dot];

        var parts = withoutExt.Split(['-', '_', ' ', '.'], StringSplitOptions.RemoveEmptyEntries)
                              .Where(p => !p.Any(char.IsAsciiDigit) && !IsNoise(p)).ToList();
        // Example: "Foo-Setup-1.2.3-x64.exe" gives "Foo". If every part is dropped, the name
        // without its extension is returned.
        return parts.Count == 0 ? withoutExt : string.Join(' ', parts);
    }

    static bool IsNoise(string part) => part.ToLowerInvariant() is
        "setup" or "win32" or "win64" or "amd64" or "arm64" or "install" or "offline" or "release"
        or "kurulum" or "installer" or "win" or "x64" or "x86" or "web" or "full" or "online" or "stable" or "latest" or "v";

    /// <summary>
    /// Eşlik önceliği: ipucu 3 karakterden kısaysa 0; ekran adı ya da anahtar adı ipucuyla aynıysa 3;
    /// biri diğerini kapsıyorsa 2; ekran adının anlamlı kelimelerinden biri ipucunda geçiyorsa 1.
    /// Bu <b>yalnız sıralama</b>dır; adaylığı değiştirmez.
    /// </summary>
    static int Similarity(InstalledProgram p, string hint)
    {
        // Hints shorter than 3 characters would match too much, so they give no ranking.
        if (hint.Length < 3) return 0;

        var display = NameForms.Normalize(p.DisplayName);
        var key = NameForms.Normalize(p.KeyName);
        if (display == hint || key == hint) return 3;
        // When the hint contains the display name, the display name must be at least 3 characters,
        // so a very short name does not match almost any hint.
        if (display.Contains(hint, StringComparison.Ordinal) || (hint.Contains(display, StringComparison.Ordinal) && display.Length >= 3)) return 2;

        return LeftoverMatcher.Tokens(p.DisplayName)
            .Where(NameForms.IsMeaningfulToken)
            .Any(t => hint.Contains(t, StringComparison.Ordinal)) ? 1 : 0;
    }
}
