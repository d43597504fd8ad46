/*
 * Coordinates three launcher use cases: reading a snapshot, updating the game and starting it.
 * Each returns a FluentResults result that carries a Polish message for the user, while details
 * are logged in English. Expected exceptions become failed results; any other exception reaches
 * the caller. An update fetches the manifest again, prepares a target path and downloads with
 * progress passed through. It then checks the SHA-256, runs the updater and finally reports
 * Installing and Completed. The class keeps no mutable state beyond its injected services.
 */
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Domain.Game;
using Launcher.Domain.Manifests;
using FluentResults;
using Microsoft.Extensions.Logging;

namespace Launcher.Application.Features.Launcher;

public sealed class LauncherWorkflow : ILauncherWorkflow
{
    private readonly IManifestClient _manifestClient;
    private readonly IGameInstallationStore _installationStore;
    private readonly IPackageDownloader _packageDownloader;
    private readonly IFullPackageUpdater _packageUpdater;
    private readonly IGameProcessLauncher _gameProcessLauncher;
    private readonly ILogger<LauncherWorkflow> _logger;

    public LauncherWorkflow(
        IManifestClient manifestClient,
        IGameInstallationStore installationStore,
        IPackageDownloader packageDownloader,
        IFullPackageUpdater packageUpdater,
        IGameProcessLauncher gameProcessLauncher,
        ILogger<LauncherWorkflow> logger)
    {
        _manifestClient = manifestClient;
        _installationStore = installationStore;
        _packageDownloader = packageDownloader;
        _packageUpdater = packageUpdater;
        _gameProcessLauncher = gameProcessLauncher;
        _logger = logger;
    }

    /// <summary>
    /// The manifest is fetched before the local state is read, so a manifest failure skips the
    /// local read entirely. There is no cancellation catch, so cancellation requested by the caller
    /// surfaces as an exception.
    /// </summary>
    public async Task<Result<LauncherSnapshot>> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await _manifestClient.GetManifestAsync(cancellationToken);
            var installation = await _installationStore.GetCurrentAsync(cancellationToken);

            return Result.Ok(new LauncherSnapshot(manifest, installation));
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "Could not fetch launcher manifest.");
            return Result.Fail("Nie udało się pobrać konfiguracji launchera.");
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Fetching launcher manifest timed out.");
            return Result.Fail("Przekroczono limit czasu pobierania konfiguracji launchera.");
        }
        catch (InvalidDataException exception)
        {
            _logger.LogWarning(exception, "Launcher manifest is invalid.");
            return Result.Fail("Konfiguracja launchera jest niepoprawna.");
        }
        catch (IOException exception)
        {
            _logger.LogWarning(exception, "Could not read local game installation state.");
            return Result.Fail("Nie udało się odczytać lokalnego stanu gry.");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning(exception, "Access denied while reading local game installation state.");
            return Result.Fail("Brak uprawnień do odczytu lokalnego stanu gry.");
        }
    }

    /// <summary>
    /// The progress argument is used without a null check, so callers must supply one. The order of
    /// reports is: Downloading, then the updater's own reports, then Installing and Completed.
    /// </summary>
    public async Task<Result> UpdateGameAsync(
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await _manifestClient.GetManifestAsync(cancellationToken);
            var target = await _installationStore.PreparePackageTargetAsync(cancellationToken);
            _logger.LogInformation(
                "Starting game package download for version hash {VersionHash}.",
                manifest.VersionHash);

            // An initial report with zero bytes and an unknown total lets the caller show the
            // download state before the first chunk arrives.
            progress.Report(UpdateProgress.Downloading(0, null));

            var package = await _packageDownloader.DownloadAsync(
                manifest.DownloadUri,
                target.PackagePath,
                new Progress<DownloadProgress>(download =>
                    progress.Report(UpdateProgress.Downloading(
                        download.BytesReceived,
                        download.TotalBytes,
                        download.BytesPerSecond))),
                cancellationToken);

            // A mismatch returns a failure before the updater runs, and this method does not
            // delete the downloaded file.
            if (!IsPackageHashAccepted(manifest.PackageSha256, package.Sha256))
            {
                _logger.LogWarning(
                    "Downloaded package checksum mismatch. Expected {ExpectedHash}, got {ActualHash}.",
                    manifest.PackageSha256,
                    package.Sha256);
                return Result.Fail("Pobrana paczka gry nie przeszła weryfikacji integralności.");
            }

            // The same progress sink is handed to the updater. Installing and Completed are
            // reported only after this call returns.
            await _packageUpdater.StageAndRunAsync(
                package.FilePath,
                target.LauncherRootDirectory,
                progress,
                cancellationToken);

            progress.Report(UpdateProgress.Installing());
            _logger.LogInformation(
                "Updater process started for package version hash {VersionHash}.",
                manifest.VersionHash);
            progress.Report(UpdateProgress.Completed());
            return Result.Ok();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Game update was cancelled.");
            return Result.Fail("Aktualizacja została anulowana.");
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "Could not download game package.");
            return Result.Fail("Nie udało się pobrać aktualizacji gry.");
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Game package download timed out.");
            return Result.Fail("Przekroczono limit czasu pobierania aktualizacji.");
        }
        catch (InvalidDataException exception)
        {
            _logger.LogWarning(exception, "Downloaded game package is invalid.");
            return Result.Fail("Pobrana paczka gry jest niepoprawna.");
        }
        catch (IOException exception)
        {
            _logger.LogWarning(exception, "File system error while preparing game package update.");
            return Result.Fail("Nie udało się zapisać lub przygotować aktualizacji gry.");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning(exception, "Access denied while updating game package.");
            return Result.Fail("Brak uprawnień do zapisu aktualizacji gry.");
        }
        catch (NotSupportedException exception)
        {
            _logger.LogWarning(exception, "Unsupported archive entry in game package.");
            return Result.Fail("Pobrana paczka gry zawiera nieobsługiwane wpisy.");
        }
    }

    /// <summary>
    /// The installation is read again rather than taken from an earlier snapshot, so a file removed
    /// in the meantime is noticed. A missing executable returns a failure without logging or
    /// throwing.
    /// </summary>
    public async Task<Result> LaunchGameAsync(CancellationToken cancellationToken)
    {
        try
        {
            var installation = await _installationStore.GetCurrentAsync(cancellationToken);
            if (!installation.IsExecutablePresent)
            {
                return Result.Fail("Nie znaleziono pliku wykonywalnego gry. Najpierw wykonaj aktualizację.");
            }

            await _gameProcessLauncher.LaunchAsync(installation, cancellationToken);
            _logger.LogInformation("Game process started.");
            return Result.Ok();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result.Fail("Uruchomienie gry zostało anulowane.");
        }
        catch (FileNotFoundException exception)
        {
            _logger.LogWarning(exception, "Game executable was not found.");
            return Result.Fail("Nie znaleziono pliku wykonywalnego gry.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            _logger.LogWarning(exception, "Operating system refused to start the game process.");
            return Result.Fail("System operacyjny odmówił uruchomienia gry.");
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogWarning(exception, "Game process could not be started.");
            return Result.Fail("Nie udało się uruchomić procesu gry.");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogWarning(exception, "Access denied while starting the game process.");
            return Result.Fail("Brak uprawnień do uruchomienia gry.");
        }
    }

    /// <summary>
    /// A blank value on either side is rejected, so an empty expected hash never passes. Only the
    /// expected value is trimmed, and case is ignored. For example, expected " ab12 " with actual
    /// "AB12" is accepted, while an actual of " ab12" is rejected.
    /// </summary>
    private static bool IsPackageHashAccepted(string expectedSha256, string actualSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256) || string.IsNullOrWhiteSpace(actualSha256))
        {
            return false;
        }

        return string.Equals(
            expectedSha256.Trim(),
            actualSha256,
            StringComparison.OrdinalIgnoreCase);
    }
}
