/*
 * Describes a finished package download: where the file was written, its SHA-256 and its size.
 */
namespace Launcher.Application.Features.Launcher;

public sealed record DownloadedPackage(string FilePath, string Sha256, long BytesWritten);
