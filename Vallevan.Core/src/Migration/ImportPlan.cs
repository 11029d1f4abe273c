using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

/// <summary>Statüsü ne olursa olsun, her paketin bir kez gösterileceği satır.</summary>
public sealed record ImportItem(
    ProgramEntry Entry,
    ImportStatus Status,
    string? Note = null)
{
    /// <summary>Yalnız gerçekten eksik olanlar kurulur; gerisi atlanır.</summary>
    public bool CanInstall => Status == ImportStatus.Missing;

    /// <summary>
    /// Any status other than Missing, Installed or OtherOs, including Unavailable, falls to the
    /// last arm and shows as not installable.
    /// </summary>
    public string StatusText => Status switch
    {
        ImportStatus.Missing     => L.T("Eksik"),
        ImportStatus.Installed   => L.T("Kurulu"),
        ImportStatus.OtherOs     => L.T("Bu işletim sisteminde yok"),
        _                        => L.T("Kurulamaz")
    };
}

/// <summary>Listeyle yapılabilecekleri önceden hesaplayan salt okunur plan.</summary>
public sealed record ImportPlan(
    ProgramList Source,
    IReadOnlyList<ImportItem> Items,
    IReadOnlyList<ManualProgram> Manual,
    IReadOnlyList<string> Notes)
{
    /// <summary>Aslında kurulabilecek olan satırlar.</summary>
    public IEnumerable<ImportItem> Missing => Items.Where(i => i.Status == ImportStatus.Missing);

    /// <summary>
    /// Counts by exact status; the planner gives every entry exactly one row, so the four counts
    /// add up to Items.Count.
    /// </summary>
    public int Count(ImportStatus status) => Items.Count(i => i.Status == status);
}
