using Launcher.Domain.Manifests;

namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Retrieves launcher updater manifests.
/// </summary>
public interface IManifestClient
{
    /// <summary>
    /// Gets updater manifest.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Manifest.</returns>
    Task<GameManifest> GetManifestAsync(CancellationToken cancellationToken);
}
