namespace Vallevan.Linux.Migration;

/// <summary>
/// `dpkg-query -W -f '${Package}\t${db:Status-Abbrev}\t${Section}\t${Priority}
/// \t${Version}\t${Depends}\t${Recommends}\n'` çıktı satırı. Status-Abbrev "ii" ile
/// başlıyorsa paket kurulu sayılır.
/// </summary>
public sealed record DpkgPackage(string Name, string Status, string Section, string Priority,
                                 string Version, string Depends, string Recommends)
{
    /// <summary>
    /// Only status "ii" counts as installed, meaning desired install and currently installed.
    /// States like "rc" (removed, config remains) do not count.
    /// </summary>
    public bool IsInstalled => Status.StartsWith("ii", StringComparison.Ordinal);
}
