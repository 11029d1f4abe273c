using Vallevan.Core.Localization;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Clean evaluation of the driver store: third-party (oem*.inf) packages that are
/// not Inbox. Each package has a published name (oem<N>.inf), an original
/// name (<original>.inf) and a version. The core operation is the outdated
/// driver cleanup: several oem* packages for the same driver (same
/// OriginalName + Provider + ClassGuid, Inbox excluded); when several
/// versions exist, only the LATEST one is kept, and the older ones are offered
/// for removal with pnputil /delete-driver (Windows refuses if the driver is still in
/// use).
///
/// Safety rule: the latest driver package is kept untouched; a package is
/// removed only when an outdated version of the same driver exists.
///
/// Three tiers: display/media/net are preselected (removing them is safe:
/// the next driver update comes with its own package); everything else
/// (printer/usb/chipset/storage...) is visible and listed but unselected,
/// because forcing a removal can break a device if Windows cannot rebind it.
/// An old version that is still in use or marked boot-critical is kept and
/// shown as informational in a third group.
/// </summary>
public static class DriverStoreRules
{
    // Device setup class GUIDs (Microsoft setup class GUIDs).
    public const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    public const string MediaClassGuid = "{4d36e96c-e325-11ce-bfc1-08002be10318}";
    public const string NetClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";
    public const string PrinterClassGuid = "{4d36e979-e325-11ce-bfc1-08002be10318}";

    public static string GroupSummary => L.T("Özet");
    // Display dialog group names.
    public static string GroupPreselected => L.T("Eski sürümler: ekran kartı, ses, ağ");
    public static string GroupOther => L.T("Eski sürümler: diğer (işaretsiz)");
    public static string GroupKept => L.T("Dokunulmayan eski sürümler");

    /// <summary>
    /// Driver cleanup is never applied without interaction; this is always false.
    /// </summary>
    public static bool IsSafeToAutoApply => false;

    /// <summary>display/media/net classes: removing an older version is safe, selected by default.</summary>
    public static bool IsPreselectedClass(DriverPackage p)
    {
        string guid = p.ClassGuid.Trim();
        if (guid.Equals(DisplayClassGuid, StringComparison.OrdinalIgnoreCase)
            || guid.Equals(MediaClassGuid, StringComparison.OrdinalIgnoreCase)
            || guid.Equals(NetClassGuid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // ClassName is used only when no GUID is known. A non-matching GUID is never overridden by
        // the class name.
        if (guid.Length == 0)
        {
            string cls = p.ClassName.Trim().ToLowerInvariant();
            return cls is "display" or "media" or "net";
        }

        return false;
    }

    public static string ClassLabel(DriverPackage p)
    {
        // The GUID constants are already lowercase, so lowering the input lets the switch match
        // case-insensitively.
        string guid = p.ClassGuid.Trim().ToLowerInvariant();
        return guid switch
        {
            DisplayClassGuid => L.C("sürücü sınıfı", "ekran kartı"),
            MediaClassGuid => L.C("sürücü sınıfı", "ses"),
            NetClassGuid => L.C("sürücü sınıfı", "ağ"),
            PrinterClassGuid => L.C("sürücü sınıfı", "yazıcı"),
            _ => p.ClassName.ToLowerInvariant() switch
            {
                "display" => L.C("sürücü sınıfı", "ekran kartı"),
                "media" => L.C("sürücü sınıfı", "ses"),
                "net" => L.C("sürücü sınıfı", "ağ"),
                "printer" => L.C("sürücü sınıfı", "yazıcı"),
                _ => p.ClassName,
            },
        };
    }

    /// <summary>
    /// Version comparison. Version strings are typically numeric and
    /// dotted (10.0.22621.1; 3.1.0); the date is tried when equal.
    /// </summary>
    public static int CompareVersions(DriverPackage a, DriverPackage b)
    {
        int byVersion = CompareVersionText(a.Version, b.Version);
        return byVersion != 0 ? byVersion : Nullable.Compare(a.Date, b.Date);
    }

    public static int CompareVersionText(string a, string b)
    {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // A missing segment counts as "0", so "3.1" and "3.1.0" compare equal.
            string x = i < pa.Length ? pa[i] : "0";
            string y = i < pb.Length ? pb[i] : "0";
            bool nx = long.TryParse(x, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long vx);
            bool ny = long.TryParse(y, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long vy);
            // Numeric segments compare as numbers, so "10" is greater than "9". If either side is
            // not an integer, the segments compare ordinally, and then "10" sorts below "9".
            int cmp = nx && ny ? vx.CompareTo(vy) : string.CompareOrdinal(x, y);
            if (cmp != 0)
            {
                return cmp;
            }
        }

        return 0;
    }

    /// <summary>
    /// Key is originalname|provider|class, lowercased. The ClassName stands in only when ClassGuid
    /// is empty. The Length check runs on the untrimmed GUID, so a GUID of only spaces yields an
    /// empty key part.
    /// </summary>
    public static string GroupKey(DriverPackage p)
        => $"{p.OriginalName.Trim().ToLowerInvariant()}|{p.Provider.Trim().ToLowerInvariant()}|{(p.ClassGuid.Length > 0 ? p.ClassGuid : p.ClassName).Trim().ToLowerInvariant()}";

    /// <summary>
    /// The outdated versions: several oem* packages for the same driver.
    /// Returns (outdated, latest) pairs; the latest always remains.
    /// </summary>
    public static IReadOnlyList<(DriverPackage Outdated, DriverPackage Latest)> OlderVersions(IEnumerable<DriverPackage> packages)
    {
        var result = new List<(DriverPackage Outdated, DriverPackage Latest)>();
        foreach (var grp in packages
            .Where(p => p.HasPublishedOemName && !p.Inbox && p.OriginalName.Length > 0)
            .GroupBy(GroupKey))
        {
            // Newest first, so members[0] is the one kept. Ties on version text fall back to Date;
            // a null Date sorts below any date.
            var members = grp.OrderByDescending(p => p, Comparer<DriverPackage>.Create(CompareVersions)).ToList();
            if (members.Count < 2)
            {
                continue;
            }

            var latest = members[0];
            foreach (var outdated in members.Skip(1))
            {
                // Same version: nothing is outdated.
                if (outdated.Version.Length > 0 && latest.Version.Length > 0
                    && CompareVersionText(outdated.Version, latest.Version) < 0)
                {
                    result.Add((outdated, latest));
                }
            }
        }

        // The result order is provider, then original name, then oldest version first. Evaluate
        // keeps this order within the kept group.
        return result.OrderBy(x => x.Outdated.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Outdated.OriginalName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Outdated, Comparer<DriverPackage>.Create(CompareVersions))
            .ToList();
    }

    public static IReadOnlyList<DriverStoreCheck> Evaluate(DriverStoreProbe p)
    {
        // Null means the store could not be read at all, unlike an empty list. Only the summary is
        // returned, and nothing is offered.
        if (p.Packages is null)
        {
            return new[]
            {
                new DriverStoreCheck(
                    "driverstore-summary", GroupSummary,
                    L.T("Sürücü deposu"),
                    L.T("Sürücü deposu okunamadı (Get-WindowsDriver yönetici ister; pnputil /enum-drivers da yanıt vermedi). Hiçbir şey kaldırılmaz."),
                    false, false),
            };
        }

        var checks = new List<DriverStoreCheck>();
        var outdated = OlderVersions(p.Packages);

        // Packages without a measured size count as 0. They add nothing to totals and sort last
        // among equally preselected items.
        long SizeOf(DriverPackage d) => p.Sizes.TryGetValue(d.PublishedName, out long s) ? s : 0;

        var selected = new List<DriverStoreCheck>();
        var kept = new List<DriverStoreCheck>();
        foreach (var (outPkg, latest) in outdated)
        {
            string oldDate = outPkg.Date is { } d1 ? L.T($"{d1:d MMMM yyyy}") : L.T("tarihi bilinmiyor");
            string latestDate = latest.Date is { } d2 ? ", " + L.T($"{d2:d MMMM yyyy}") : "";
            string provider = outPkg.Provider.Length > 0 ? outPkg.Provider + " " : "";
            string version = outPkg.Version.Length > 0 ? outPkg.Version : L.T("(sürüm bilinmiyor)");
            string driverLine = $"{provider}{ClassLabel(outPkg)} {version}".Trim();
            string latestInfo = L.T($"Aynı sürücünün ({outPkg.OriginalName}) daha yeni sürümü depoda: {(latest.Version.Length > 0 ? latest.Version : "?")}{latestDate} ({latest.PublishedName}).");

            // Old version a device still uses or one Windows marked boot-critical: the auto fix would fail. Not selected, explained.
            string? keepReason = outPkg.BootCritical
                ? L.T("önyükleme için gerekli işaretli; dokunulmaz")
                : p.InUse is null
                    ? L.T("aygıtların hangi sürücüyü kullandığı okunamadı; güvenlik için dokunulmaz")
                    : p.InUse.Contains(outPkg.PublishedName)
                        ? L.T("bir aygıt hâlâ bu sürümü kullanıyor; dokunulmaz")
                        : null;

            if (keepReason is not null)
            {
                // Kept items carry selectable=false and are shown only for information.
                kept.Add(new DriverStoreCheck(
                    "driverstore-kept:" + outPkg.PublishedName, GroupKept,
                    L.T($"Eski sürücü (dokunulmaz): {driverLine} ({outPkg.PublishedName})"),
                    L.T($"{latestInfo} Bu sürüm ({oldDate}) {keepReason}."),
                    false, false, outPkg, latest, SizeOf(outPkg)));
                continue;
            }

            bool preselected = IsPreselectedClass(outPkg);
            string caution = " " + (preselected
                ? L.T("Ekran kartı, ses ve ağ sürücüleri her güncellemede eski sürümü depoda bırakır; kaldırmak güvenlidir.")
                : L.T("Başta işaretli değil: yazıcı, depolama, yonga seti gibi sürücülerin eski sürümü, aygıt yeniden takıldığında ya da yeni sürüm sorun çıkarırsa gerekebilir; emin değilseniz bırakın."));
            selected.Add(new DriverStoreCheck(
                "driverstore:" + outPkg.PublishedName,
                preselected ? GroupPreselected : GroupOther,
                L.T($"Eski sürücü: {driverLine} ({outPkg.PublishedName})"),
                L.T($"{latestInfo} Bu eski sürümü ({oldDate}) hiçbir aygıt kullanmıyor. Kaldır, sürücü deposundan yalnızca bu paketi siler: pnputil /delete-driver {outPkg.PublishedName}")
                + " " + L.T("(/force ve /uninstall kullanılmaz; bir aygıt kullanıyorsa Windows reddeder). Geri istenirse üreticinin o sürümdeki kurulumu gerekir.")
                + caution,
                true, preselected, outPkg, latest, SizeOf(outPkg)));
        }

        // Totals cover every third-party, non-Inbox package, not only outdated ones.
        long bytes = p.Packages.Where(x => x.HasPublishedOemName && !x.Inbox).Sum(SizeOf);
        // Only the offered items count toward the removable size. Kept ones are excluded.
        long removable = selected.Sum(r => r.SizeBytes);
        string sizePart = bytes > 0 ? ", " + L.T($"ölçülebilenler toplam {SizeFormatter.Format(bytes)}") : "";

        // Summary snapshot: picture, blockers, fix list.
        var lines = new List<string>
        {
            L.T($"{p.Packages.Count(x => x.HasPublishedOemName && !x.Inbox)} üçüncü taraf sürücü paketi{sizePart}."),
            selected.Count > 0
                ? L.T($"{selected.Count} paket aynı sürücünün daha eski bir sürümü ve hiçbir aygıt tarafından kullanılmıyor: kaldırılabilir{(removable > 0 ? " (" + SizeFormatter.Format(removable) + ")" : "")}.")
                : L.T("Kaldırılabilecek eski sürüm yok."),
        };
        if (kept.Count > 0)
        {
            lines.Add(L.T($"{kept.Count} eski sürüme dokunulmuyor (kullanımda, önyükleme için gerekli ya da kullanım bilgisi yok)."));
        }
        if (p.InUse is null)
        {
            lines.Add(L.T("Aygıtların kullandığı sürücüler okunamadı (Win32_PnPSignedDriver); güvenlik için hiçbir paket kaldırılabilir gösterilmez."));
        }
        // The source name is compared case-insensitively. Any other source adds no note.
        if (string.Equals(p.Source, "pnputil", StringComparison.OrdinalIgnoreCase))
        {
            lines.Add(L.T("Liste pnputil'den okundu (Get-WindowsDriver yönetici ister); klasörü bulunamayan paketlerin boyutu ölçülmedi."));
        }
        lines.Add(L.T("Windows'un yerleşik sürücüleri listelenmez ve hiçbir zaman kaldırılmaz."));

        checks.Add(new DriverStoreCheck(
            "driverstore-summary", GroupSummary, L.T("Sürücü deposu"),
            string.Join(" ", lines), false, false));

        // Removable cleanup leads the dialog: preselected first, most size first; kept items are last.
        checks.AddRange(selected.OrderByDescending(r => r.SelectedByDefault).ThenByDescending(r => r.SizeBytes));
        checks.AddRange(kept);
        return checks;
    }
}
