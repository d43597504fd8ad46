/*
 * Opens the banner image named by the manifest through HttpClient; a non-success status throws
 * HttpRequestException.
 */
using Launcher.Application.Features.Launcher.Ports;

namespace Launcher.Infrastructure.Manifests;

public sealed class HttpBannerImageClient : IBannerImageClient
{
    private readonly HttpClient _httpClient;

    public HttpBannerImageClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<Stream> OpenReadAsync(Uri bannerUri, CancellationToken cancellationToken)
    {
        return _httpClient.GetStreamAsync(bannerUri, cancellationToken);
    }
}
