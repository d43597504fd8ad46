/*
 * Holds launcher settings with their defaults, grouped under the section name below. The install
 * root and the three local package values default to empty strings. The remaining values name the
 * executable and the game, staging, download and updater paths, which are relative names rather
 * than absolute paths.
 */
namespace Launcher.Application.Features.Launcher;

public sealed class LauncherOptions
{
    public const string SectionName = "Launcher";

    public string ManifestUrl { get; set; } = "https://cymelor.example/api/config/";

    public string InstallRootDirectory { get; set; } = string.Empty;

    public string GameDirectoryName { get; set; } = "WindowsClient";

    public string GameExecutableRelativePath { get; set; } = "CyberClient.exe";

    public string StagingDirectoryName { get; set; } = "install";

    public string DownloadFileName { get; set; } = "cymelor.zip";

    public string UpdaterDirectoryName { get; set; } = "updater";

    public string LocalPackagePath { get; set; } = string.Empty;

    public string LocalPackageVersionHash { get; set; } = string.Empty;

    public string LocalPackageSha256 { get; set; } = string.Empty;
}
