namespace Vallevan.Linux.Native;

/// <summary>
/// The arithmetic that decides whether a hidden ~/.config/* directory still belongs to an
/// uninstalled application.
///
/// Three questions, kept as one small, exactly-testable surface:
///   Normalize   lower-cased, letters and digits only — the form the other questions compare.
///   IsKnown     does a known-installed identifier plausibly belong to this directory name?
///   IsInfrastructure  is the directory part of the desktop or of a vendor family the user did not install?
/// </summary>
public static class LeftoverMatcher
{
    static int CommonPrefix(string a, string b)
    {
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        return i;
    }

    public static string Normalize(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        // Invariant lowering keeps results the same whatever the culture, e.g. "GTK-3.0" gives
        // "gtk30".
        string lower = name.ToLowerInvariant();
        foreach (char ch in lower)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    // Shipped by the desktop and its packages, never anyone's installed application.
    static readonly HashSet<string> Infrastructure = new(StringComparer.Ordinal)
    {
        "dconf", "gtk20", "gtk30", "gtk40", "pulse", "pipewire", "systemd", "autostart", "fontconfig",
        "ibus", "ibustable", "nautilus", "trash", "applications", "icons", "themes", "fonts", "keyrings", "mime",
        "sounds", "backgrounds", "desktopdirectories", "flatpak", "gvfsmetadata", "xdg", "evolution", "goa10",
        "enchant", "thumbnails", "tracker", "tracker3", "ubuntuinsights", "updatenotifier", "gsettingsdesktopschemas",
        "dbus", "atspi", "kde", "kdedefaults", "plasma", "xfce4", "mate", "cinnamon", "lxqt", "gnomeinitialsetup",
        "gnomeinitialsetupdone", "gnomesettingsdaemon", "gnomeshell", "gnomeremotedesktop", "gnomesession",
        "gnomecontrolcenter", "gnomeboxes", "gnomesoftware", "userdirsdirs", "userdirslocale", "mimeappslist",
        "recentlyusedxbel", "pki", "icc", "containers", "usersessionmigration", "sessionmigration", "wallpaper",
        "pixmaps", "locale", "man", "info", "vallevan", "vlc", "mesasharedcache", "mesashadercache",
        "mesashadercachedb", "gstreamer10", "gegl030", "libgweather", "geoclue", "ibusengines", "tilingassistant",
        "qt5ct", "qt6ct", "kdeglobals", "fcitx", "fcitx5", "menus", "yelp", "totem", "eog", "gedit", "gthumb"
    };

    // Vendor families whose other directories may belong to content the user installed separately,
    // such as the JetBrains toolbox and Unity's Hub.
    static readonly string[] KnownVendorPrefixes =
    {
        "jetbrains", "unity", "unityhub", "mozilla", "google", "microsoft", "adobe",
        "epic", "steam", "valve", "wine", "lutris", "heroic", "bottles", "proton"
    };

    public static bool IsInfrastructure(string dirName)
    {
        string n = Normalize(dirName);
        // A name with no letters or digits normalizes to empty and is always treated as
        // infrastructure.
        if (n.Length == 0 || Infrastructure.Contains(n)) return true;
        // Desktop and toolkit families ship dozens of directories per package — a Nautilus, GPU-cache
        // or portal directory otherwise matches an ordinary application token merely by containing it.
        if (n.StartsWith("gnome", StringComparison.Ordinal) || n.StartsWith("orggnome", StringComparison.Ordinal)
            || n.StartsWith("orgfreedesktop", StringComparison.Ordinal) || n.StartsWith("xdg", StringComparison.Ordinal)) return true;
        // Prefix match, so "steamapps" or "unityhub2" also count as vendor directories.
        return KnownVendorPrefixes.Any(v => n.StartsWith(v, StringComparison.Ordinal));
    }

    /// <summary>True when the name plausibly belongs to an app that is still installed.</summary>
    public static bool IsKnown(string dirName, IReadOnlySet<string> knownNormalized)
    {
        string n = Normalize(dirName);
        // Names under 3 characters are reported as known, so they are never offered as leftovers.
        if (n.Length < 3) return true; // too short to match by contains without inviting false covers

        if (knownNormalized.Contains(n)) return true;

        foreach (var k in knownNormalized)
        {
            // Short known ids (under 4 chars) are skipped for fuzzy matching; they can only match
            // exactly.
            if (k.Length < 4) continue;
            if (n.StartsWith(k, StringComparison.Ordinal) || k.StartsWith(n, StringComparison.Ordinal)) return true;
            // Contains only applies for names of 5+ characters, e.g. "code" is not matched inside
            // "vscodeinsiders".
            if (n.Length >= 5 && k.Contains(n, StringComparison.Ordinal)) return true;
            // Naming variants may share a family rather than one being a prefix of the other.
            // Five normalized characters in a row rarely match by chance between two unrelated names.
            if (CommonPrefix(n, k) >= 5) return true;
        }

        // reverse-DNS directories (com.visualstudio.code) carry the package name last
        int dot = dirName.LastIndexOf('.');
        // Recurses on the text after the last dot, e.g. "com.visualstudio.code" checks "code" on
        // its own.
        if (dot > 0 && dot < dirName.Length - 1 && IsKnown(dirName[(dot + 1)..], knownNormalized)) return true;

        return false;
    }
}
