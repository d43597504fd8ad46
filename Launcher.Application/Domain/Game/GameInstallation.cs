/*
 * The local game installation as an installation store reads it; InstalledVersionHash is null
 * when the installed version is unknown.
 */
namespace Launcher.Domain.Game;

public sealed record GameInstallation(
    string GameDirectory,
    string ExecutablePath,
    bool IsExecutablePresent,
    string? InstalledVersionHash);
