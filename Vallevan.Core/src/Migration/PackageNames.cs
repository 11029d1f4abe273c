using System.Text.RegularExpressions;

namespace Vallevan.Core.Migration;

/// <summary>
/// Listeden gelen paket kimliklerinin biçim denetimi. Liste dosyası güvenilmez
/// bir giriştir; her kaynağın kimliği kendi izinli biçimine uymalıdır.
/// </summary>
public static partial class PackageNames
{
    /// <summary>apt: küçük harf, sayı, artı, eksi ve nokta; opsiyonel ":arch".</summary>
    public static bool IsValidApt(string? name)
        => name is not null && AptRegex().IsMatch(name);

    /// <summary>snap adı: alfanümerik kelimeler, aralarında TEK tire. Art arda tire ve baş/son tire yok.</summary>
    public static bool IsValidSnap(string? name)
        => name is not null && SnapRegex().IsMatch(name);

    /// <summary>
    /// snap kanal izi: <c>latest/stable</c>, <c>4/edge</c>; bir ile üç arası bölüm,
    /// her bölüm küçük harf ya da rakamla başlar.
    /// </summary>
    public static bool IsValidSnapChannel(string? channel)
        => channel is not null && SnapChannelRegex().IsMatch(channel);

    /// <summary>
    /// Flatpak uygulama kimliği. Zorunlu biçim noktalı ters etki alanıdır
    /// ("org.gnome.TextEditor"); en az üç bölüm ve en çok 255 karakter.
    /// </summary>
    public static bool IsValidFlatpakApp(string? id)
        => id is not null && id.Length <= 255 && FlatpakAppRegex().IsMatch(id);

    /// <summary>Flatpak deposu adı ("flathub").</summary>
    public static bool IsValidFlatpakRemote(string? name)
        => name is not null && FlatpakRemoteRegex().IsMatch(name);

    /// <summary>
    /// winget paketi ("Publisher.Package"). Boşluk ve art arda nokta yok.
    /// </summary>
    public static bool IsValidWingetId(string? id)
        => id is not null && WingetIdRegex().IsMatch(id) && !id.Contains("..", StringComparison.Ordinal);

    /// <summary>winget kaynak adı ("winget", "msstore").</summary>
    public static bool IsValidWingetSource(string? name)
        => name is not null && WingetSourceRegex().IsMatch(name);

    /// <summary>
    /// Sürüm dizgisi: harf ya da rakamla başlar; ardından harf, rakam ve
    /// <c>. _ + ~ : -</c> karakterleri.
    /// </summary>
    public static bool IsValidVersion(string? version)
        => version is not null && VersionRegex().IsMatch(version);

    /// <summary>
    /// Satırın kaynağına göre kimliğini ve verilmişse ek alanlarını denetler.
    /// Bilinmeyen kaynak geçersizdir.
    /// </summary>
    public static bool IsValid(ProgramEntry e) => e.Source switch
    {
        ProgramSources.Apt     => IsValidApt(e.Id),
        ProgramSources.Snap    => IsValidSnap(e.Id) && (e.Channel is null || IsValidSnapChannel(e.Channel)),
        ProgramSources.Flatpak => IsValidFlatpakApp(e.Id) && (e.Origin is null || IsValidFlatpakRemote(e.Origin)),
        ProgramSources.Winget  => IsValidWingetId(e.Id) && (e.Origin is null || IsValidWingetSource(e.Origin))
                                                         && (e.Version is null || IsValidVersion(e.Version)),
        _ => false,
    };

    /// <summary>
    /// Base name is 2 to 100 characters: "ab" passes, a lone "a" fails. The optional arch suffix is
    /// 1 to 20 characters starting with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9+.\\-]{1,99}(:[a-z0-9][a-z0-9\\-]{0,19})?$", RegexOptions.CultureInvariant)]
    private static partial Regex AptRegex();

    /// <summary>
    /// The lookahead needs at least one letter, so "123" is rejected. The optional single hyphen
    /// before each next character rules out "a--b" and a trailing "-"; the length is 1 to 40.
    /// </summary>
    [GeneratedRegex("^(?=.*[a-z])[a-z0-9](?:-?[a-z0-9]){0,39}$", RegexOptions.CultureInvariant)]
    private static partial Regex SnapRegex();

    /// <summary>
    /// One to three slash-separated parts, each 1 to 64 characters, so "latest/stable/fix" passes
    /// and "a/b/c/d" fails.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.\\-]{0,63}(/[a-z0-9][a-z0-9.\\-]{0,63}){0,2}$", RegexOptions.CultureInvariant)]
    private static partial Regex SnapChannelRegex();

    /// <summary>
    /// {2,} means at least two more dotted parts, so three parts in all: "org.gnome.TextEditor"
    /// passes, "org.gnome" fails. No part may start with a digit or a hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_\\-]*(\\.[A-Za-z_][A-Za-z0-9_\\-]*){2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex FlatpakAppRegex();

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_.\\-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex FlatpakRemoteRegex();

    /// <summary>
    /// Allows 1 to 128 characters; ".." is rejected separately in IsValidWingetId, as the class
    /// here allows any run of dots.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._+\\-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex WingetIdRegex();

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._\\-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex WingetSourceRegex();

    /// <summary>
    /// Colon and tilde are allowed for epoch and pre-release forms such as "1:2.3~rc1"; the length
    /// is at most 64.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._+~:\\-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();
}
