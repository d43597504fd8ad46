using Launcher.Domain.Game;

namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Provides access to the installed game files.
/// </summary>
public interface IGameInstallationStore
{
    /// <summary>
    /// Gets the current game installation, if available.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The installed game, or <see langword="null"/> when not installed.</returns>
    Task<GameInstallation?> GetCurrentAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Prepares the package staging target for the next download.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Package download target.</returns>
    Task<GamePackageTarget> PreparePackageTargetAsync(CancellationToken cancellationToken);
}
