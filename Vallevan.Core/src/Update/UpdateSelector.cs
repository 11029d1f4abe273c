namespace Vallevan.Core.Update;

/// <summary>Picks which release an update prompt should offer, and builds its changelog preview.</summary>
public static class UpdateSelector
{
    /// <summary>
    /// Chooses the update to offer from <paramref name="releases"/>, or null when nothing newer than
    /// <paramref name="installedVersion"/> exists.
    /// <para>Only final (non-draft, non-prerelease) releases that carry an asset of the desired
    /// <paramref name="kind"/> qualify. Versions are compared parsed — never by list position — so a
    /// release that was deleted and republished can't shadow a genuinely newer one. Because the filename
    /// embeds the version the kind asset is matched by name, making it impossible to pair one release's
    /// installer with another release's checksum.</para></summary>
    public static UpdateCandidate? Select(IEnumerable<ReleaseInfo> releases, string? installedVersion,
                                          UpdateAssetKind kind)
    {
        // An unparseable or missing installed version counts as zero, so any final release with an
        // asset is offered.
        ReleaseVersion installed =
            ReleaseVersion.Parse(AppVersion.Normalize(installedVersion)) ?? ReleaseVersion.Zero;
        var candidates = releases
            .Where(r => !r.Draft && !r.Prerelease)
            .Select(r => (Release: r, Version: r.Version))
            .Where(x => x.Version is { } v && v > installed)
            .Select(x => (x.Release, Version: x.Version!.Value))
            .OrderByDescending(x => x.Version);
        // Falls through to older versions when the newest lacks an asset of the requested kind.
        foreach (var (release, version) in candidates)
        {
            // The expected filename embeds this candidate's own version, so an asset left over
            // from another release won't match.
            ReleaseAsset? asset = release.FindAsset(UpdateAssets.FileName(kind, version));
            if (asset != null)
                return new UpdateCandidate(release, version, kind, asset, release.FindAsset("SHA256SUMS"));
        }
        return null;
    }

    /// <summary>
    /// Renders the first <paramref name="max"/> user-meaningful lines of a release body as plain text
    /// for the UI: heading markers removed, bullets normalized to •, blank lines dropped.
    /// </summary>
    public static IReadOnlyList<string> ChangelogPreview(string? body, int max)
    {
        // A null, blank body or non-positive max yields an empty list rather than null.
        if (string.IsNullOrWhiteSpace(body) || max <= 0) return Array.Empty<string>();
        List<string> lines = [];
        foreach (string raw in body.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Heading markers are stripped before the bullet check, so "# - x" stays "- x" rather
            // than becoming a bullet.
            if (line.StartsWith('#')) line = line.TrimStart('#').Trim();
            else if (line.Length > 1 && line[0] is '-' or '*' or '+' && line[1] == ' ')
                line = "• " + line[2..].Trim();
            line = line.Replace("**", "", StringComparison.Ordinal);
            // A line made only of "#" or "**" becomes empty after stripping and is skipped, so it
            // never counts toward max.
            if (line.Length == 0) continue;
            lines.Add(line);
            // Stops at exactly max kept lines; blank and stripped-empty lines don't count.
            if (lines.Count == max) break;
        }
        return lines;
    }
}
