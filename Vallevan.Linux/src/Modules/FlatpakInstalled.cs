namespace Vallevan.Linux.Modules;

/// <summary>
/// Kurulu Flatpak uygulaması (<c>flatpak list --app --columns=…</c>). Görünüm durumu
/// (<see cref="DisplayName"/>, <see cref="IsEol"/>) burada tutulur.
/// </summary>
/// <param name="Name">Uygulamanın okunaklı adı (kimlik yerine bu gösterilir); bilinmiyorsa <see cref="Id"/>'e düşülür.</param>
/// <param name="Eol">Artık desteklenmiyor mesajı (<c>flatpak list</c>'in eol alanı).</param>
/// <param name="EolRebase">Bir halefe yönlendirme mesajı (<c>flatpak list</c>'in eol-rebase alanı).</param>
public sealed record FlatpakInstalled(string Id, string Branch, string Installation, string? Runtime = null, string? Name = null, string? Eol = null, string? EolRebase = null)
{
    /// <summary>
    /// Either field alone marks the app as end-of-life; a redirect to a successor implies that the
    /// current app is no longer supported.
    /// </summary>
    public bool IsEol => Eol is not null || EolRebase is not null;

    /// <summary>
    /// Whitespace-only names also fall back to the identifier, so the displayed text is never
    /// blank.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Id : Name;
}
