/*
 * Reports download progress, with a percentage only when the total size is known.
 */
namespace Launcher.Application.Features.Launcher;

public sealed record DownloadProgress(long BytesReceived, long? TotalBytes, double? BytesPerSecond = null)
{
    /// <summary>
    /// For example, 50 of 200 bytes gives 25; a null or zero total gives null instead of dividing
    /// by zero.
    /// </summary>
    public double? Percent =>
        TotalBytes is > 0
            ? Math.Clamp(BytesReceived * 100d / TotalBytes.Value, 0d, 100d)
            : null;
}
