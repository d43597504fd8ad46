namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Downloads a game package to a local file path.
/// </summary>
public interface IPackageDownloader
{
    /// <summary>
    /// Downloads a package and reports progress.
    /// </summary>
    /// <param name="sourceUri">Package URI.</param>
    /// <param name="targetFilePath">Local target path.</param>
    /// <param name="progress">Progress sink.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Downloaded package metadata.</returns>
    Task<DownloadedPackage> DownloadAsync(Uri sourceUri, string targetFilePath, IProgress<DownloadProgress> progress, CancellationToken cancellationToken);
}
