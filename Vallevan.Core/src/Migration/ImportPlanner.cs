using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

/// <summary>Bilgisayarda bir paket yöneticisinin kurduğu paketlerin kümesi.</summary>
public sealed class InstalledState
{
    /// <summary>Şu an çalışan işletim sistemi: "linux" ya da "windows".</summary>
    public required string Os { get; init; }

    /// <summary>Kurulu dağıtımın kimliği ve sürümü. Yalnız Linux'ta dolar.</summary>
    public string? DistroId { get; init; }
    public string? DistroVersion { get; init; }

    /// <summary>Kaynak ("apt", "snap"...) başına kurulu paket kimlikleri.</summary>
    public Dictionary<string, HashSet<string>> Installed { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Kullanılamayan kaynaklar ve nedeni (örn. Flatpak kurulu değil).</summary>
    public Dictionary<string, string> SourceUnavailable { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Kurulamayacağı bilinen satırlar ve nedeni, <see cref="ProgramEntry.Key"/> ile.</summary>
    public Dictionary<string, string> Unavailable { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the set on first use of a source; winget sets ignore case, others compare exactly.
    /// Returns this so calls can be chained.
    /// </summary>
    public InstalledState Add(string source, IEnumerable<string?> ids)
    {
        if (!Installed.TryGetValue(source, out var set))
            Installed[source] = set = new HashSet<string>(
                source == ProgramSources.Winget ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        // Null ids are added as they come; a duplicate id is ignored by the set.
        foreach (var id in ids)
            set.Add(id!);

        return this;
    }

    /// <summary>
    /// An unknown source counts as not installed. For apt, "curl:amd64" also matches a plain "curl"
    /// entry, but not the other way round.
    /// </summary>
    public bool IsInstalled(ProgramEntry e)
    {
        if (!Installed.TryGetValue(e.Source, out var set)) return false;
        // APT kimliği mimari sonekiyle (curl:amd64) gelebilir; bu durumda
        // sonekin önündeki taban ad da denenir.
        return set.Contains(e.Id)
            || (e.Source == ProgramSources.Apt && e.Id.Contains(':')
                && set.Contains(e.Id[..e.Id.IndexOf(':')]));
    }
}

/// <summary>
/// Listeyi bilgisayardaki durumla karşılaştırıp kurulacak/atlanacak/eleneceklere ayırır.
/// Kurulu paketleri söyleyen taraf uygulamanın parçasıdır.
/// </summary>
public static class ImportPlanner
{
    /// <summary>
    /// Checks run in a fixed order: other OS first, then installed, then an unavailable source,
    /// then an unavailable entry, so one entry gets one status and OtherOs rows are never offered
    /// for install.
    /// </summary>
    public static ImportPlan Plan(ProgramList list, InstalledState state)
    {
        var items = new List<ImportItem>();

        foreach (var entry in list.Programs)
        {
            if (ProgramSources.OsOf(entry.Source) != state.Os)
                // winget'ın Linux karşılığı paket olarak yok; eşleme icat edilemez.
                items.Add(new(entry, ImportStatus.OtherOs, state.Os == ProgramList.Windows
                                                                       ? L.T("Linux paketi; Windows'ta karşılığını elle arayın.")
                                                                       : L.T("Windows paketi; Linux'ta karşılığını elle arayın.")));
            else if (state.IsInstalled(entry))
                items.Add(new(entry, ImportStatus.Installed));
            else if (state.SourceUnavailable.TryGetValue(entry.Source, out var why))
                items.Add(new(entry, ImportStatus.Unavailable, why));
            else if (state.Unavailable.TryGetValue(entry.Key, out var miss))
                items.Add(new(entry, ImportStatus.Unavailable, miss));
            else
                items.Add(new(entry, ImportStatus.Missing));
        }

        // Önce duruma, sonra kaynağa, ardından ada göre sıralanır.
        // StringComparer.Ordinal: kültüre bağlı sıralama `i` harfini
        // herkesin beklemediği bir yere taşırdı.
        var ordered = items
            .OrderBy(i => i.Status)
            .ThenBy(i => i.Entry.Source, StringComparer.Ordinal)
            .ThenBy(i => i.Entry.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Notes tell about the whole list, not single rows; only one of the OS or distribution
        // notes is ever added.
        var notes = new List<string>();
        if (list.Os != state.Os)
        {
            notes.Add(list.Os == ProgramList.Linux
                ? L.T("Bu liste bir Linux bilgisayarından; Windows'ta kurulabilecek bir şey yok. Programların Windows karşılıklarını elle kurun.")
                : L.T("Bu liste bir Windows bilgisayarından; Linux'ta kurulabilecek bir şey yok. Programların Linux karşılıklarını elle kurun."));
        }
        else if (list.Os == ProgramList.Linux
            && list.DistroId is { } listOs
            && state.DistroId is { } hereOs)
        {
            // The distribution id is compared ignoring case, but the version must match exactly,
            // so "22.04" and "22.4" still give a version note. A null version on only one side
            // also differs.
            if (!string.Equals(listOs, hereOs, StringComparison.OrdinalIgnoreCase))
                notes.Add(L.T($"Liste {listOs} {list.DistroVersion} sisteminden; bu sistem {hereOs} {state.DistroVersion}. APT paket adları dağıtımlar arasında farklı olabilir."));
            else if (!string.Equals(list.DistroVersion, state.DistroVersion, StringComparison.Ordinal))
                notes.Add(L.T($"Liste {listOs} {list.DistroVersion} sürümünden; bu sistem {state.DistroVersion}. Bazı paketlerin adı sürümler arasında değişmiş olabilir."));
        }

        // Manual programs pass through unchanged, since nothing here can check or install them.
        return new(list, ordered, list.Manual, notes);
    }
}
