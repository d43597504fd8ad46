namespace Launcher.Application.Features.Launcher.Ports;

/// <summary>
/// Opens banner images.
/// </summary>
public interface IBannerImageClient
{
    /// <summary>
    /// Opens a banner stream.
    /// </summary>
    /// <param name="bannerUri">Banner image URI.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Banner stream.</returns>
    Task<Stream> OpenReadAsync(Uri bannerUri, CancellationToken cancellationToken);
}
