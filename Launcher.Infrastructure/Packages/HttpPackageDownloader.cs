/*
 * Writes a package to a local file while computing its SHA-256 and reporting progress with the
 * transfer rate. An https source is read through HttpClient, headers first, with Content-Length
 * as the total when the server gives one; a file: source (the local package override) is read from
 * disk the same way.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;

namespace Launcher.Infrastructure.Packages;

public sealed class HttpPackageDownloader : IPackageDownloader
{
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;

    public HttpPackageDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<DownloadedPackage> DownloadAsync(
        Uri sourceUri,
        string targetFilePath,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        if (sourceUri.IsFile)
        {
            await using FileStream file = new(sourceUri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            return await CopyAsync(file, file.Length, targetFilePath, progress, cancellationToken);
        }

        using HttpResponseMessage response = await _httpClient.GetAsync(
            sourceUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        await using Stream content = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await CopyAsync(content, response.Content.Headers.ContentLength, targetFilePath, progress, cancellationToken);
    }

    /// <summary>
    /// Reports after every chunk; BytesPerSecond is the average since the copy began.
    /// </summary>
    private static async Task<DownloadedPackage> CopyAsync(
        Stream source,
        long? totalBytes,
        string targetFilePath,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Stopwatch stopwatch = Stopwatch.StartNew();
        long received = 0;
        try
        {
            await using FileStream destination = new(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sha256.AppendData(buffer, 0, read);
                received += read;
                double seconds = stopwatch.Elapsed.TotalSeconds;
                progress.Report(new DownloadProgress(received, totalBytes, seconds > 0 ? received / seconds : null));
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return new DownloadedPackage(
            targetFilePath,
            Convert.ToHexStringLower(sha256.GetHashAndReset()),
            received);
    }
}
