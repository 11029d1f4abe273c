namespace Vallevan.Windows.Removal;

/// <summary>Vallevan'ın kaldırma protokolü — süreçler arası argümanlar tek yerden kurulur ve okunur.</summary>
public static class RemovalArguments
{
    public const string Flag = "--vallevan-ile-kaldir";
    public const string ConfirmedFlag = "--onayli";
    public const string ProfileFlag = "--profil";

    public const string RegistryLinkPrefix = "kayit:";
    public const string PackageLinkPrefix = "appx:";
    /// <summary>Kaldırma sihirbazı sayfasının yer adı öneki.</summary>
    public const string WizardPagePrefix = "kaldirma-sihirbazi:";

    /// <summary>Argümanlarda Flag tam eşleşerek geçiyorsa true döner.</summary>
    public static bool IsRequested(IEnumerable<string> args)
        => args is not null && System.Linq.Enumerable.Any(args, a => a.Equals(Flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Hedef, Flag'ten sonraki değerdir; bir sonraki seçenek (-- ile başlayan) değilse alınır.</summary>
    public static Request? Parse(IReadOnlyList<string> args)
    {
        if (args is null) return null;
        string? goal = null, profile = null;
        bool confirmed = false;
        for (int i = 0; i < args.Count; i++)
        {
            string a = args[i];
            if (a.Equals(Flag, StringComparison.OrdinalIgnoreCase))
            {
                // A goal is taken only when the next value is not an option, so
                // "--vallevan-ile-kaldir --onayli" leaves no goal and Parse returns null. A later
                // Flag overwrites an earlier goal.
                if (i + 1 < args.Count && !IsOption(args[i + 1])) goal = args[++i];
            }
            else if (a.Equals(ConfirmedFlag, StringComparison.OrdinalIgnoreCase))
                confirmed = true;
            else if (a.Equals(ProfileFlag, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count && !IsOption(args[i + 1]))
                profile = args[++i];
        }
        // Quotes and spaces are stripped before the empty check, so a goal of "\"  \"" counts as
        // missing.
        goal = CleanTarget(goal);
        return string.IsNullOrEmpty(goal) ? null : new Request(goal, confirmed, string.IsNullOrWhiteSpace(profile) ? null : profile!.Trim());
    }

    /// <summary>Kabuğun verdiği/dokuyabileceği gürültüyü ayıklar; hedefin kendisi (klasör/yol) dokunulmaz.</summary>
    public static string? CleanTarget(string? raw)
    {
        if (raw is null) return null;
        // Trim, then quotes, then trim again: "  \" C:\\x \" " becomes "C:\\x". Only outer quotes
        // and spaces go; inner characters stay as given.
        var v = raw.Trim().Trim('"').Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>Parse'ın anlayacağı argüman dizisi.</summary>
    public static IReadOnlyList<string> Build(string target, bool confirmed, string? profile)
    {
        // The target always follows Flag directly, which is the order Parse expects. A target
        // starting with "--" would be read back as an option and lost.
        var list = new System.Collections.Generic.List<string> { Flag, target };
        if (confirmed) list.Add(ConfirmedFlag);
        // The profile is written untrimmed; Parse trims it when reading.
        if (!string.IsNullOrWhiteSpace(profile)) { list.Add(ProfileFlag); list.Add(profile!); }
        return list;
    }

    /// <summary>Başlatılacak süreç için tek satır (kabuk tırnaklama).</summary>
    public static string CommandLine(string target, bool confirmed, string? profile)
        => Vallevan.Windows.Platform.ArgumentQuoter.Join(Build(target, confirmed, profile));

    /// <summary>Hedefi sihirbaz sayfasına götüren yer adı.</summary>
    public static string WizardPage(string target) => WizardPagePrefix + target;

    /// <summary>Sihirbaz sayfasına giden yer adını çözer; başkasıysa false.</summary>
    public static bool TryParseWizardPage(string? key, out string target)
    {
        target = "";
        if (key is null || !key.StartsWith(WizardPagePrefix, StringComparison.Ordinal)) return false;
        target = key[WizardPagePrefix.Length..];
        // A bare prefix with nothing after it is rejected, and target is left empty.
        return target.Length > 0;
    }

    /// <summary>
    /// Ordinal and case-sensitive, unlike the flag matches, which ignore case.
    /// </summary>
    private static bool IsOption(string a) => a.StartsWith("--", StringComparison.Ordinal);

    public sealed record Request(string Target, bool Confirmed, string? Profile);
}
