using FluentResults;

namespace Launcher.Application.Features.Launcher;

/// <summary>
/// Coordinates the launcher user workflow.
/// </summary>
public interface ILauncherWorkflow
{
    /// <summary>
    /// Gets the current launcher snapshot and manifest data.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Launcher snapshot.</returns>
    Task<Result<LauncherSnapshot>> GetSnapshotAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Updates the game package.
    /// </summary>
    /// <param name="progress">Update progress sink.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    Task<Result> UpdateGameAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Launches the current game installation.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    Task<Result> LaunchGameAsync(CancellationToken cancellationToken);
}
