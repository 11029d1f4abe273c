/*
 * Gathers per-user registry histories into named trace groups that can be shown and removed.
 * Collect builds four Explorer groups through Add, then appends the Office groups from
 * CollectOffice. Both read values through Values, which looks only under the current-user hive. A
 * group is produced only when its key yields at least one value, so absent or empty histories
 * never appear.
 */
using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// A group of traces held outside the file system — registry values.
/// </summary>
public sealed record RegistryTraceGroup(
    string Id, string Title, string Detail, string Key,
    IReadOnlyList<RegistryValueRef> Values, string Group,
    bool SelectedByDefault = true);

/// <summary>
/// The per-user histories kept as registry values — they never appear
/// as files, so the file cleaner cannot reach them.
/// </summary>
public static class PrivacyRegistryTraces
{
    /// <summary>Microsoft Office applications (Office 16.0 = 2016/2019/2021/365).</summary>
    public static readonly string[] OfficeApplications =
        ["Word", "Excel", "PowerPoint", "Access", "Publisher", "OneNote", "Visio", "Project", "Outlook"];

    public static IReadOnlyList<RegistryTraceGroup> Collect(IRegistry registry)
    {
        var groups = new List<RegistryTraceGroup>();

        // The first two keys hold their history directly as values, so sub-keys are skipped; the
        // last two pass includeSubKeys: true so that values of their child keys are gathered too.
        Add(groups, registry, "runmru", L.T("Çalıştır (Win+R) geçmişi"),
            L.T("Çalıştır penceresine yazılan komutların listesi."),
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU", includeSubKeys: false);
        Add(groups, registry, "typedpaths", L.T("Gezgin adres çubuğu geçmişi"),
            L.T("Gezgin'in adres çubuğuna elle yazılan yollar."),
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths", includeSubKeys: false);
        Add(groups, registry, "wordwheel", L.T("Gezgin arama geçmişi"),
            L.T("Gezgin arama kutusuna yazılan sözcükler."),
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery", includeSubKeys: true);
        Add(groups, registry, "recentdocs", L.T("Son belgeler (kayıt defteri)"),
            L.T("Uzantı uzantı tutulan 'son açılan belgeler' listesi. Dosyaların kendisine dokunulmaz."),
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs", includeSubKeys: true);

        // Office groups always follow the four Explorer groups in the returned list.
        groups.AddRange(CollectOffice(registry));
        return groups;
    }

    /// <summary>
    /// Microsoft Office's own recents — the "Recent" lists inside each
    /// application, stored separately from Explorer's. Read from each
    /// application's <c>File MRU</c>, <c>Place MRU</c> and every account's
    /// <c>User MRU</c> copy of them. The documents themselves are untouched.
    /// </summary>
    public static IReadOnlyList<RegistryTraceGroup> CollectOffice(IRegistry registry)
    {
        const string office = @"Software\Microsoft\Office\16.0";
        var groups = new List<RegistryTraceGroup>();
        // The installed applications are found from the sub-key names under the 16.0 key.
        var applications = registry.GetSubKeyNames(RegistryRoot.CurrentUser, office);

        // Iterating the fixed list rather than the registry names means output order follows
        // OfficeApplications, and unlisted sub-keys are ignored.
        foreach (var application in OfficeApplications)
        {
            // The match is case-insensitive, so a key spelled "word" still matches "Word".
            if (!applications.Contains(application, StringComparer.OrdinalIgnoreCase)) continue;
            var key = $@"{office}\{application}";

            var values = new List<RegistryValueRef>();
            values.AddRange(Values(registry, $@"{key}\File MRU", includeSubKeys: false));
            values.AddRange(Values(registry, $@"{key}\Place MRU", includeSubKeys: false));
            // Each sub-key of User MRU is treated as one account, so the values from every account
            // merge into the application's single group.
            foreach (var account in registry.GetSubKeyNames(RegistryRoot.CurrentUser,
                $@"{key}\User MRU"))
            {
                values.AddRange(Values(registry, $@"{key}\User MRU\{account}\File MRU", false));
                values.AddRange(Values(registry, $@"{key}\User MRU\{account}\Place MRU", false));
            }
            // An application whose MRU keys hold no values produces no group.
            if (values.Count == 0) continue;

            // For example, Word yields the id "office:word"; the shown location is the application
            // key, while each value ref keeps its own exact MRU path.
            groups.Add(new RegistryTraceGroup(
                "office:" + application.ToLowerInvariant(),
                L.T($"{application} son belgeler ve konumlar"),
                L.T("Office'in 'Son kullanılanlar' listesi (File MRU / Place MRU, hesap " +
                    "başına kopyalarıyla). Belgelerin kendisine dokunulmaz; sabitlenmiş " +
                    "öğeler de listeden düşer."),
                RegistryRootNames.Display(RegistryRoot.CurrentUser, key),
                values,
                L.T("Microsoft Office")));
        }
        return groups;
    }

    private static void Add(List<RegistryTraceGroup> list, IRegistry registry, string id,
        string title, string detail, string key, bool includeSubKeys)
    {
        var values = Values(registry, key, includeSubKeys);
        // Empty or missing keys add nothing, so callers never see a group with no values.
        if (values.Count == 0) return;
        list.Add(new RegistryTraceGroup(id, title, detail,
            RegistryRootNames.Display(RegistryRoot.CurrentUser, key), values, L.T("Windows izleri")));
    }

    /// <summary>Every value under <paramref name="key"/>, plus — when asked — one level of sub-keys.</summary>
    public static List<RegistryValueRef> Values(IRegistry registry, string key, bool includeSubKeys)
    {
        var values = new List<RegistryValueRef>();
        // Every ref is pinned to the current-user hive, whatever key is passed.
        foreach (var name in registry.GetValueNames(RegistryRoot.CurrentUser, key))
            values.Add(new RegistryValueRef(RegistryRoot.CurrentUser, key, name));

        // Only one level is read, so values in grandchild keys are never collected. For example, a
        // key with values a and b plus a sub-key X holding c yields three refs, the last with path
        // key\X.
        if (includeSubKeys)
            foreach (var sub in registry.GetSubKeyNames(RegistryRoot.CurrentUser, key))
            {
                var path = key + "\\" + sub;
                foreach (var name in registry.GetValueNames(RegistryRoot.CurrentUser, path))
                    values.Add(new RegistryValueRef(RegistryRoot.CurrentUser, path, name));
            }
        return values;
    }
}
