/*
 * Pairs the download path for a package with the launcher root directory handed to the updater.
 */
namespace Launcher.Application.Features.Launcher;

public sealed record GamePackageTarget(string PackagePath, string LauncherRootDirectory);
