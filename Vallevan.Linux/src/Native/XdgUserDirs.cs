namespace Vallevan.Linux.Native;

/// <summary>Resolves XDG user dirs from ~/.config/user-dirs.dirs (XDG_DOWNLOAD_DIR et al.) —
/// falls back to ~/Downloads when the file or key is absent (it's maintained by the user
/// session, not guaranteed).</summary>
public static class XdgUserDirs
{
    public static string? Resolve(string key, string home, string? configHome = null)
    {
        // An explicit configHome wins; an empty XDG_CONFIG_HOME counts as unset.
        var cfg = configHome ?? (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x
            ? x : Path.Combine(home, ".config"));
        // A null result means the file is unreadable or the key is absent, which lets Download
        // apply its fallback.
        if (ProcFs.ReadText(Path.Combine(cfg, "user-dirs.dirs")) is { } content) return Parse(content, key, home);
        return null;
    }

    public static string? Parse(string content, string key, string home)
    {
        foreach (var line in content.Split('\n'))
        {
            var t = line.Trim();
            // The key must be followed directly by '='; for example XDG_DOWNLOAD_DIR_X=... does
            // not match XDG_DOWNLOAD_DIR.
            if (t.StartsWith('#') || !t.StartsWith(key + "=", StringComparison.Ordinal)) continue;
            var v = t[(key.Length + 1)..].Trim().Trim('"');
            // Only the literal $HOME is expanded; other variables stay as written.
            v = v.Replace("$HOME", home, StringComparison.Ordinal);
            // The first matching line wins; an empty value counts as absent.
            return v.Length == 0 ? null : v;
        }
        return null;
    }

    public static string Download(string home) =>
        Resolve("XDG_DOWNLOAD_DIR", home) ?? Path.Combine(home, "Downloads");
}
