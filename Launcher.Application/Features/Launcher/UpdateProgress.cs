/*
 * Builds immutable progress values for the game package update, with one factory per stage so
 * callers never compute Percent themselves. Downloading and Extracting derive Percent from byte
 * counts through CalculatePercent. Installing carries no byte information, and Completed reports a
 * fixed full state.
 */
namespace Launcher.Application.Features.Launcher
{
    /// <summary>
    /// Represents observable progress for the game package update workflow.
    /// </summary>
    /// <param name="Stage">Current update stage.</param>
    /// <param name="BytesReceived">Number of bytes processed in the current stage.</param>
    /// <param name="TotalBytes">Total byte count when known.</param>
    /// <param name="Percent">Progress percentage (0-100) when known.</param>
    /// <param name="BytesPerSecond">Transfer rate when known.</param>
    public sealed record UpdateProgress(
        UpdateStage Stage,
        long BytesReceived,
        long? TotalBytes,
        double? Percent,
        double? BytesPerSecond)
    {
        /// <summary>
        /// Creates download progress.
        /// </summary>
        /// <param name="bytesReceived">Bytes downloaded so far.</param>
        /// <param name="totalBytes">Total byte count when known.</param>
        /// <param name="bytesPerSecond">Transfer rate when known.</param>
        /// <returns>Progress value.</returns>
        public static UpdateProgress Downloading(long bytesReceived, long? totalBytes, double? bytesPerSecond = null)
        {
            // Only the download stage can carry a transfer rate; when it is omitted,
            // BytesPerSecond stays null.
            return new UpdateProgress(UpdateStage.Downloading, bytesReceived, totalBytes, CalculatePercent(bytesReceived, totalBytes), bytesPerSecond);
        }

        /// <summary>
        /// Creates extraction progress.
        /// </summary>
        /// <param name="bytesReceived">Bytes extracted so far.</param>
        /// <param name="totalBytes">Total byte count when known.</param>
        /// <returns>Progress value.</returns>
        public static UpdateProgress Extracting(long bytesReceived, long? totalBytes)
        {
            // Extraction always reports a null transfer rate, even when byte counts are known.
            return new UpdateProgress(UpdateStage.Extracting, bytesReceived, totalBytes, CalculatePercent(bytesReceived, totalBytes), null);
        }

        /// <summary>
        /// Creates installation progress.
        /// </summary>
        /// <returns>Progress value.</returns>
        public static UpdateProgress Installing()
        {
            // Zero bytes with a null total and percent lets a consumer show indeterminate
            // progress, since no fraction can be computed.
            return new UpdateProgress(UpdateStage.Installing, 0L, null, null, null);
        }

        /// <summary>
        /// Creates completed progress.
        /// </summary>
        /// <returns>Progress value.</returns>
        public static UpdateProgress Completed()
        {
            // Using 1 of 1 bytes keeps a BytesReceived/TotalBytes ratio consistent with the fixed
            // 100 percent.
            return new UpdateProgress(UpdateStage.Completed, 1L, 1L, 100d, null);
        }

        private static double? CalculatePercent(long bytesReceived, long? totalBytes)
        {
            // The pattern matches null, zero and negative totals, so an unknown total yields a
            // null percent instead of dividing by zero.
            if (totalBytes is not > 0L)
            {
                return null;
            }

            // For example, 250 of 1000 gives 25, while 1200 of 1000 (120) clamps to 100 and a
            // negative count clamps to 0.
            return Math.Clamp(bytesReceived * 100d / totalBytes.Value, 0d, 100d);
        }
    }
}
