/*
 * Bundles a chosen release with its parsed version, asset kind, package asset and checksum-file
 * asset; changelog previews delegate to UpdateSelector.
 */
namespace Vallevan.Core.Update;

public sealed record UpdateCandidate(
    ReleaseInfo Release,
    ReleaseVersion Version,
    UpdateAssetKind Kind,
    ReleaseAsset Asset,
    ReleaseAsset Sums)
{
    public string VersionText => Version.ToString();

    /// <summary>Sürüm notunu arayüzde göstermelik kısaltıp verir.</summary>
    public IReadOnlyList<string> ChangelogLines(int max) => UpdateSelector.ChangelogPreview(Release.Body, max);
}
