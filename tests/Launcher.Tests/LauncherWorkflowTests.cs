/*
 * The workflow's branches over test doubles of its ports.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Domain.Game;
using Launcher.Domain.Manifests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests;

public sealed class LauncherWorkflowTests
{
    private static readonly string Sha = new('a', 64);

    private sealed class Ports : IManifestClient, IGameInstallationStore, IPackageDownloader, IFullPackageUpdater, IGameProcessLauncher
    {
        public Exception? ManifestError { get; set; }
        public Exception? LaunchError { get; set; }
        public string DownloadedSha { get; set; } = Sha;
        public bool ExecutablePresent { get; set; } = true;
        public bool UpdaterRan { get; private set; }
        public bool Launched { get; private set; }

        public Task<GameManifest> GetManifestAsync(CancellationToken cancellationToken) =>
            ManifestError is null
                ? Task.FromResult(new GameManifest(new Uri("https://b/"), new Uri("https://d/"), "v2", 3, Sha.ToUpperInvariant()))
                : Task.FromException<GameManifest>(ManifestError);

        public Task<GameInstallation?> GetCurrentAsync(CancellationToken cancellationToken) =>
            Task.FromResult<GameInstallation?>(new GameInstallation("/g", "/g/game", ExecutablePresent, "v1"));

        public Task<GamePackageTarget> PreparePackageTargetAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new GamePackageTarget("/s/p.zip", "/root"));

        public Task<DownloadedPackage> DownloadAsync(Uri sourceUri, string targetFilePath, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            progress.Report(new DownloadProgress(10, 10, 5));
            return Task.FromResult(new DownloadedPackage(targetFilePath, DownloadedSha, 10));
        }

        public Task StageAndRunAsync(string packagePath, string launcherRootDirectory, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
        {
            UpdaterRan = true;
            progress.Report(UpdateProgress.Extracting(10, 10));
            return Task.CompletedTask;
        }

        public Task LaunchAsync(GameInstallation installation, CancellationToken cancellationToken)
        {
            Launched = true;
            return LaunchError is null ? Task.CompletedTask : Task.FromException(LaunchError);
        }
    }

    private sealed class Recorder : IProgress<UpdateProgress>
    {
        // The download's own Progress posts its reports from the thread pool.
        public ConcurrentQueue<UpdateProgress> Reports { get; } = new();

        public void Report(UpdateProgress value) => Reports.Enqueue(value);
    }

    private static LauncherWorkflow Create(Ports ports) =>
        new(ports, ports, ports, ports, ports, NullLogger<LauncherWorkflow>.Instance);

    [Fact]
    public async Task Update_reports_download_then_updater_then_installing_and_completed()
    {
        Ports ports = new();
        Recorder recorder = new();

        var result = await Create(ports).UpdateGameAsync(recorder, CancellationToken.None);

        Assert.True(result.IsSuccess);
        Assert.True(ports.UpdaterRan);
        Assert.Equal(UpdateProgress.Downloading(0, null), recorder.Reports.First());
        Assert.Equal(
            [UpdateStage.Extracting, UpdateStage.Installing, UpdateStage.Completed],
            recorder.Reports.Select(report => report.Stage).Where(stage => stage != UpdateStage.Downloading));
    }

    [Fact]
    public async Task Update_with_a_hash_mismatch_fails_before_the_updater()
    {
        Ports ports = new() { DownloadedSha = new string('b', 64) };

        var result = await Create(ports).UpdateGameAsync(new Recorder(), CancellationToken.None);

        Assert.False(ports.UpdaterRan);
        Assert.Equal("Pobrana paczka gry nie przeszła weryfikacji integralności.", result.Errors[0].Message);
    }

    [Theory]
    [InlineData(typeof(HttpRequestException), "Nie udało się pobrać konfiguracji launchera.")]
    [InlineData(typeof(TaskCanceledException), "Przekroczono limit czasu pobierania konfiguracji launchera.")]
    [InlineData(typeof(InvalidDataException), "Konfiguracja launchera jest niepoprawna.")]
    [InlineData(typeof(IOException), "Nie udało się odczytać lokalnego stanu gry.")]
    [InlineData(typeof(UnauthorizedAccessException), "Brak uprawnień do odczytu lokalnego stanu gry.")]
    public async Task Snapshot_turns_each_expected_exception_into_its_message(Type exceptionType, string message)
    {
        Ports ports = new() { ManifestError = (Exception)Activator.CreateInstance(exceptionType)! };

        var result = await Create(ports).GetSnapshotAsync(CancellationToken.None);

        Assert.Equal(message, result.Errors[0].Message);
    }

    [Theory]
    [InlineData(typeof(HttpRequestException), "Nie udało się pobrać aktualizacji gry.")]
    [InlineData(typeof(TaskCanceledException), "Przekroczono limit czasu pobierania aktualizacji.")]
    [InlineData(typeof(InvalidDataException), "Pobrana paczka gry jest niepoprawna.")]
    [InlineData(typeof(IOException), "Nie udało się zapisać lub przygotować aktualizacji gry.")]
    [InlineData(typeof(UnauthorizedAccessException), "Brak uprawnień do zapisu aktualizacji gry.")]
    [InlineData(typeof(NotSupportedException), "Pobrana paczka gry zawiera nieobsługiwane wpisy.")]
    public async Task Update_turns_each_expected_exception_into_its_message(Type exceptionType, string message)
    {
        Ports ports = new() { ManifestError = (Exception)Activator.CreateInstance(exceptionType)! };

        var result = await Create(ports).UpdateGameAsync(new Recorder(), CancellationToken.None);

        Assert.Equal(message, result.Errors[0].Message);
    }

    [Fact]
    public async Task Update_cancelled_by_the_caller_gives_the_cancellation_message()
    {
        using CancellationTokenSource cancellation = new();
        cancellation.Cancel();
        Ports ports = new() { ManifestError = new OperationCanceledException(cancellation.Token) };

        var result = await Create(ports).UpdateGameAsync(new Recorder(), cancellation.Token);

        Assert.Equal("Aktualizacja została anulowana.", result.Errors[0].Message);
    }

    [Theory]
    [InlineData(typeof(FileNotFoundException), "Nie znaleziono pliku wykonywalnego gry.")]
    [InlineData(typeof(Win32Exception), "System operacyjny odmówił uruchomienia gry.")]
    [InlineData(typeof(InvalidOperationException), "Nie udało się uruchomić procesu gry.")]
    [InlineData(typeof(UnauthorizedAccessException), "Brak uprawnień do uruchomienia gry.")]
    public async Task Launch_turns_each_expected_exception_into_its_message(Type exceptionType, string message)
    {
        Ports ports = new() { LaunchError = (Exception)Activator.CreateInstance(exceptionType)! };

        var result = await Create(ports).LaunchGameAsync(CancellationToken.None);

        Assert.Equal(message, result.Errors[0].Message);
    }

    [Fact]
    public async Task Launch_with_a_missing_executable_fails_without_starting_anything()
    {
        Ports ports = new() { ExecutablePresent = false };

        var result = await Create(ports).LaunchGameAsync(CancellationToken.None);

        Assert.False(ports.Launched);
        Assert.Equal("Nie znaleziono pliku wykonywalnego gry. Najpierw wykonaj aktualizację.", result.Errors[0].Message);
    }

    [Theory]
    [InlineData(false, "v2", true)]
    [InlineData(true, "V2", false)]
    [InlineData(true, "v1", true)]
    [InlineData(true, null, true)]
    public void Snapshot_requires_an_update_for_a_missing_executable_or_another_version(bool executablePresent, string? installedHash, bool expected)
    {
        LauncherSnapshot snapshot = new(
            new GameManifest(new Uri("https://b/"), new Uri("https://d/"), "v2", 0, null),
            new GameInstallation("/g", "/g/game", executablePresent, installedHash));

        Assert.Equal(expected, snapshot.RequiresUpdate);
    }
}
