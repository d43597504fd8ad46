/*
 * Combines the remote manifest with the local installation to decide whether an update is needed.
 */
using Launcher.Domain.Game;
using Launcher.Domain.Manifests;

namespace Launcher.Application.Features.Launcher;

public sealed record LauncherSnapshot(GameManifest Manifest, GameInstallation Installation)
{
    /// <summary>
    /// A missing executable forces an update whatever the hash says. Otherwise the manifest's own
    /// comparison with the installed version hash decides.
    /// </summary>
    public bool RequiresUpdate =>
        !Installation.IsExecutablePresent ||
        Manifest.RequiresUpdate(Installation.InstalledVersionHash);
}
