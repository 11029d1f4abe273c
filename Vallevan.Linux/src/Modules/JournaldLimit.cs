using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vallevan.Linux.Modules;

/// <summary>Undo record for <see cref="JournaldLimit"/>.</summary>
public sealed record JournaldLimitUndo(string PreviousContent);

/// <summary>A permanent cap on systemd-journald's on-disk size, via a drop-in
/// under /etc/systemd/journald.conf.d/.</summary>
public static class JournaldLimit
{
    /// <summary>Drop-in path the action manages.</summary>
    public const string DropInPath = "/etc/systemd/journald.conf.d/90-vallevan.conf";

    /// <summary>The size cap written by <see cref="DropInContent"/>, as a literal
    /// journald.conf value.</summary>
    public const string Limit = "500M";

    /// <summary>Undoes an existing cap: a drop-in holding only a comment, so it sets nothing.</summary>
    public const string UndoneContent = "# Vallevan: kalıcı günlük sınırı geri alındı (bu dosyada ayar yok)\n";

    /// <summary>The journal size above which <see cref="ShouldOffer"/> may return true: 1 GiB.</summary>
    public static readonly long OfferAboveBytes = 1024L * 1024L * 1024L;

    /// <summary>The drop-in body: a Turkish header comment and SystemMaxUse=500M,
    /// under the [Journal] section.</summary>
    public static string DropInContent =>
        "# Vallevan: sistem günlüğü için kalıcı boyut sınırı (Gereksiz Dosyalar)\n" +
        "[Journal]\n" +
        "SystemMaxUse=" + Limit + "\n";

    /// <summary>Journald config files: the main file first, then the *.conf files of each
    /// drop-in directory in ordinal order, with unreadable directories skipped.</summary>
    public static IEnumerable<string> ConfigFiles()
    {
        // The main file is always yielded even if it doesn't exist, so callers reading each path
        // must handle a missing file.
        yield return "/etc/systemd/journald.conf";
        foreach (var directory in new[]
        {
            "/usr/lib/systemd/journald.conf.d",
            "/usr/local/lib/systemd/journald.conf.d",
            "/run/systemd/journald.conf.d",
            "/etc/systemd/journald.conf.d",
        })
        {
            string[] entries;
            // A directory that exists but can't be listed is treated as empty, so one unreadable
            // location doesn't stop the scan of the rest.
            try
            {
                entries = Directory.Exists(directory)
                    ? Directory.GetFiles(directory, "*.conf")
                    : Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                entries = Array.Empty<string>();
            }

            // Ordinal order makes the listing independent of the current culture, and the file
            // system may return names in any order; "10-a.conf" sorts before "90-vallevan.conf".
            foreach (var entry in entries.OrderBy(f => f, StringComparer.Ordinal))
                yield return entry;
        }
    }

    /// <summary>Whether any of the journald config contents already caps the journal.
    /// Parses <c>SystemMaxUse=</c> under <c>[Journal]</c>: blank lines and
    /// lines starting with <c>#</c> or <c>;</c> are skipped, a line starting with
    /// <c>[</c> must equal <c>[Journal]</c> exactly to enter that section (so an
    /// unrelated <c>[Journalx]</c> header never matches). Inside the section,
    /// <c>Key=Value</c> with the key trimmed and equal to <c>SystemMaxUse</c>, and a
    /// non-empty value, returns <c>true</c>. No match anywhere returns <c>false</c>.</summary>
    public static bool HasSystemMaxUse(IEnumerable<string> contents)
    {
        // An empty sequence of contents yields false, so ShouldOffer then depends on size alone.
        foreach (var content in contents)
        {
            // Section state resets per file, so a [Journal] header in one file never carries into
            // the next.
            var inJournal = false;
            foreach (var raw in content.Split('\n'))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
                    continue;
                // Any header, including a malformed one like "[Journal", ends the [Journal]
                // section unless it matches exactly.
                if (trimmed.StartsWith('['))
                    inJournal = trimmed.Equals("[Journal]", StringComparison.Ordinal);
                else if (inJournal)
                {
                    // eq > 0 rejects a line starting with '=', which has no key.
                    var eq = trimmed.IndexOf('=');
                    // An empty value such as "SystemMaxUse=" resets the setting rather than
                    // capping it, so it doesn't count as a limit.
                    if (eq > 0 &&
                        trimmed[..eq].Trim() == "SystemMaxUse" &&
                        trimmed[(eq + 1)..].Trim().Length > 0)
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>Whether the drop-in should be offered: the journal is over 1 GiB AND no
    /// existing journald config already sets SystemMaxUse (checked via
    /// <see cref="HasSystemMaxUse"/>).</summary>
    public static bool ShouldOffer(long journalBytes, IEnumerable<string> configContents) =>
        journalBytes > OfferAboveBytes && !HasSystemMaxUse(configContents);
}
