using Launcher.Domain.Game;

namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Starts the game executable.
/// </summary>
public interface IGameProcessLauncher
{
    /// <summary>
    /// Starts the game process.
    /// </summary>
    /// <param name="installation">Installed game.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task LaunchAsync(GameInstallation installation, CancellationToken cancellationToken);
}
