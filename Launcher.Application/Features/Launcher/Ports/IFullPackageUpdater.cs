namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Installs a full package in an apply-at-start update cycle.
/// </summary>
public interface IFullPackageUpdater
{
    /// <summary>
    /// Re-extracts the downloaded ZIP to a staging folder, starts the trusted updater helper, and closes the launcher.
    /// </summary>
    /// <param name="packagePath">Path to the ZIP package file.</param>
    /// <param name="launcherRootDirectory">Root directory containing the currently-running launcher application and where the updater will be installed.</param>
    /// <param name="progress">Progress sink for staging extraction.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StageAndRunAsync(string packagePath, string launcherRootDirectory, IProgress<UpdateProgress> progress, CancellationToken cancellationToken);
}
