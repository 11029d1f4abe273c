/*
 * Turns `netsh` firewall text into three nullable on/off flags, one per profile. Parse walks the
 * lines in order, remembering which profile the last colon-ended header named, and stores the
 * value of each State/Durum line under that profile. FirewallProfiles holds the flags: its
 * AnyKnown decides whether Parse returns the record or null, and OffProfiles lists the profiles
 * that are off.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// <c>netsh advfirewall show allprofiles</c> çıktısını ayrıştırır (yerel dile
/// göre "State"/"Durum", "on"/"aç", "off"/"kapalı"; bölüm başlıkları
/// "Domain Profile"/"Private Profile"/"Public Profile").
/// </summary>
public static class NetshFirewallParser
{
    /// <summary>
    /// Profil durumları; çıktı ayrıştırılamazsa <c>null</c>. Bir değer
    /// <c>null</c> ise o profil için durum okunamadı.
    /// </summary>
    public static FirewallProfiles? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        bool? domain = null, privateP = null, publicP = null;
        // Unrecognised headers reset this to '\0', so State lines under them are ignored until a
        // known header appears.
        char section = '\0'; // 'd' domain, 'p' private, 'u' public
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.EndsWith(':'))
            {
                string h = line.ToLowerInvariant();
                // Matching is by substring in this order, so "Private Profile Settings:" gives 'p'
                // and a header with none of the words gives '\0'.
                section = h.Contains("domain") || h.Contains("etki alan") ? 'd'
                    : h.Contains("private") || h.Contains("özel") ? 'p'
                    : h.Contains("public") || h.Contains("ortak") || h.Contains("genel") ? 'u'
                    : '\0';
                continue;
            }
            // Because && binds tighter than ||, a line is skipped when no section is active or
            // when it starts with neither keyword.
            if (section == '\0' || !line.StartsWith("State", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("Durum", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            int sep = line.IndexOfAny(new[] { ' ', '\t' });
            if (sep < 0)
            {
                continue;
            }
            // The value is the text after the first space or tab, e.g. "State   ON" gives "on"
            // (true) and "Durum   Kapalı" gives "kapalı" (false, via "kap").
            string value = line[sep..].Trim().ToLowerInvariant();
            bool? on = value.StartsWith("on", StringComparison.Ordinal)
                    || value.StartsWith("aç", StringComparison.Ordinal) ? true
                : value.StartsWith("off", StringComparison.Ordinal)
                    || value.StartsWith("kap", StringComparison.Ordinal) ? false
                : null;
            // An unrecognised value leaves the profile's earlier result untouched.
            if (on is null)
            {
                continue;
            }
            // A later State line in the same section overwrites the earlier one.
            switch (section)
            {
                case 'd':
                    domain = on;
                    break;
                case 'p':
                    privateP = on;
                    break;
                case 'u':
                    publicP = on;
                    break;
            }
        }
        var result = new FirewallProfiles(domain, privateP, publicP);
        // Returns null only when no profile was read, so callers can tell text that could not be
        // parsed from a partial result.
        return result.AnyKnown ? result : null;
    }
}

/// <summary>Güvenlik duvarı profil durumları (null = okunamadı).</summary>
public sealed record FirewallProfiles(bool? Domain, bool? Private, bool? Public)
{
    /// <summary>Herhangi bir profil kapalı mı?</summary>
    public bool AnyOff => Domain == false || Private == false || Public == false;

    /// <summary>En az bir profilde durum okunabildi mi?</summary>
    public bool AnyKnown => Domain is not null || Private is not null || Public is not null;

    /// <summary>Kapalı olan profil adları (yerelleştirilmiş).</summary>
    public IEnumerable<string> OffProfiles
    {
        // Yields labels in the order Domain, Private, Public, and skips profiles whose state is
        // null.
        get
        {
            if (Domain == false)
            {
                yield return L.C("güvenlik duvarı profili", "Etki alanı");
            }
            if (Private == false)
            {
                yield return L.C("güvenlik duvarı profili", "Özel");
            }
            if (Public == false)
            {
                yield return L.C("güvenlik duvarı profili", "Ortak");
            }
        }
    }
}
