/*
 * Reads the local game installation from the file system. The install root is the configured
 * InstallRootDirectory, or the launcher's own folder when that is empty; the game lives in its
 * GameDirectoryName folder, and the installed version is the text of version_hash.txt there,
 * which every game package carries. Package downloads go to the root's staging folder.
 */
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Domain.Game;
using Microsoft.Extensions.Options;

namespace Launcher.Infrastructure.Game;

public sealed class FileSystemGameInstallationStore : IGameInstallationStore
{
    private const string VersionHashFileName = "version_hash.txt";

    private readonly LauncherOptions _options;

    public FileSystemGameInstallationStore(IOptions<LauncherOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Always returns an installation: a missing executable gives IsExecutablePresent false, and a
    /// missing version file gives a null InstalledVersionHash.
    /// </summary>
    public async Task<GameInstallation?> GetCurrentAsync(CancellationToken cancellationToken)
    {
        string gameDirectory = Path.Combine(ResolveInstallRoot(), _options.GameDirectoryName);
        string executablePath = Path.Combine(gameDirectory, _options.GameExecutableRelativePath);
        string versionFilePath = Path.Combine(gameDirectory, VersionHashFileName);
        string? versionHash = File.Exists(versionFilePath)
            ? (await File.ReadAllTextAsync(versionFilePath, cancellationToken)).Trim()
            : null;

        return new GameInstallation(gameDirectory, executablePath, File.Exists(executablePath), versionHash);
    }

    public Task<GamePackageTarget> PreparePackageTargetAsync(CancellationToken cancellationToken)
    {
        string installRoot = ResolveInstallRoot();
        string stagingDirectory = Path.Combine(installRoot, _options.StagingDirectoryName);
        Directory.CreateDirectory(stagingDirectory);

        return Task.FromResult(new GamePackageTarget(
            Path.Combine(stagingDirectory, _options.DownloadFileName),
            installRoot));
    }

    private string ResolveInstallRoot()
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(_options.InstallRootDirectory)
            ? AppContext.BaseDirectory
            : _options.InstallRootDirectory);
    }
}
