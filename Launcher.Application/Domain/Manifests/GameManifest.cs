/*
 * The checked release manifest: banner, package download, version hash, players online and the
 * package's expected SHA-256, which may be unknown.
 */
namespace Launcher.Domain.Manifests;

public sealed record GameManifest(
    Uri BannerUri,
    Uri DownloadUri,
    string VersionHash,
    int PlayersOnline,
    string? PackageSha256)
{
    /// <summary>
    /// A blank installed hash, or one that differs from VersionHash ignoring case, needs an update.
    /// </summary>
    public bool RequiresUpdate(string? installedVersionHash) =>
        string.IsNullOrWhiteSpace(installedVersionHash) ||
        !string.Equals(installedVersionHash, VersionHash, StringComparison.OrdinalIgnoreCase);
}
