/*
 * The jobs through the container as Program joins it (AddApplication + AddInfrastructure), over a
 * temp install root, with the release server answered by a fake handler; then the package
 * downloader's rules.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own _root and its own
/// container.
/// </summary>
public sealed class CompositionTests
{
    private readonly string _root = TestSupport.TempDirectory();

    /// <summary>
    /// Answers only the manifest URL, with 7 players online and version v2; any other request gets
    /// 404, so an unexpected download fails.
    /// </summary>
    private static HttpResponseMessage Server(HttpRequestMessage request) =>
        request.RequestUri!.AbsoluteUri == TestSupport.ManifestUrl
            ? TestSupport.Json(TestSupport.ManifestJson(players: 7, version: "v2"))
            : new HttpResponseMessage(HttpStatusCode.NotFound);

    [Fact]
    public async Task Snapshot_reads_the_manifest_and_the_installed_version()
    {
        // The executable only has to exist for the snapshot; its script body is not run here.
        TestSupport.WriteScript(Path.Combine(_root, "WindowsClient", "CyberClient.exe"), "true");
        // Stored as "V2\n": the store trims it to "V2", which RequiresUpdate matches against the
        // manifest's "v2" ignoring case, so no update is needed.
        File.WriteAllText(Path.Combine(_root, "WindowsClient", "version_hash.txt"), "V2\n");
        using ServiceProvider services = TestSupport.Compose(_root, Server);

        var result = await services.GetRequiredService<ILauncherWorkflow>().GetSnapshotAsync(CancellationToken.None);

        Assert.Equal(7, result.Value.Manifest.PlayersOnline);
        Assert.Equal("V2", result.Value.Installation.InstalledVersionHash);
        Assert.False(result.Value.RequiresUpdate);
    }

    [Fact]
    public async Task Update_over_a_local_package_downloads_checks_extracts_and_starts_the_updater()
    {
        // The package sits outside _root and is reached through the LocalPackagePath setting, so
        // the download reads it from disk and never calls Server.
        string package = Path.Combine(TestSupport.TempDirectory(), "local.zip");
        // The archive is disposed before hashing, so the file is complete when it is read.
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            using StreamWriter writer = new(archive.CreateEntry("WindowsClient/version_hash.txt").Open());
            writer.Write("local-1");
        }

        // This gives upper-case hex, while the downloader reports lower-case, so the check runs
        // with a checksum in the other case.
        string sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package)));
        string argumentsFile = Path.Combine(_root, "updater-arguments.txt");
        // A script takes the updater's place in the root's updater folder and writes the arguments
        // it was started with to a file.
        TestSupport.WriteScript(Path.Combine(_root, "updater", "Launcher.Updater"), $"echo \"$@\" > '{argumentsFile}'");
        using ServiceProvider services = TestSupport.Compose(
            _root,
            Server,
            ("LocalPackagePath", package),
            ("LocalPackageVersionHash", "local-1"),
            ("LocalPackageSha256", sha256));

        var result = await services.GetRequiredService<ILauncherWorkflow>()
            .UpdateGameAsync(new Progress<UpdateProgress>(), CancellationToken.None);

        Assert.True(result.IsSuccess);
        // The package must be copied byte for byte to install/cymelor.zip and unpacked under
        // install/extracted.
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(_root, "install", "cymelor.zip")));
        Assert.Equal("local-1", File.ReadAllText(Path.Combine(_root, "install", "extracted", "WindowsClient", "version_hash.txt")));
        // The script runs in its own process, so the test waits for its file; the install root is
        // passed as in the updater's usage line.
        Assert.Contains("--install-root " + _root, TestSupport.WaitForFile(argumentsFile));
    }

    [Fact]
    public async Task Launch_starts_the_game_in_its_directory()
    {
        string startedFile = Path.Combine(_root, "started.txt");
        // pwd prints the working directory, which GameProcessLauncher sets to the game directory.
        TestSupport.WriteScript(Path.Combine(_root, "WindowsClient", "CyberClient.exe"), $"pwd > '{startedFile}'");
        using ServiceProvider services = TestSupport.Compose(_root, Server);

        var result = await services.GetRequiredService<ILauncherWorkflow>().LaunchGameAsync(CancellationToken.None);

        Assert.True(result.IsSuccess);
        Assert.Equal(Path.Combine(_root, "WindowsClient"), TestSupport.WaitForFile(startedFile).Trim());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Downloader_hashes_counts_and_reports_progress_with_and_without_a_length(bool withLength)
    {
        // 300,000 bytes exceed the 81,920-byte buffer, so the copy needs at least four reads and
        // reports after each one.
        byte[] body = RandomNumberGenerator.GetBytes(300_000);
        using ServiceProvider services = TestSupport.Compose(_root, _ =>
        {
            ByteArrayContent content = new(body);
            // A null ContentLength leaves the downloader with no total.
            content.Headers.ContentLength = withLength ? body.Length : null;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        List<DownloadProgress> reports = [];
        string target = Path.Combine(_root, "package.zip");

        DownloadedPackage package = await services.GetRequiredService<IPackageDownloader>()
            .DownloadAsync(new Uri("https://launcher.test/package.zip"), target, new SyncProgress<DownloadProgress>(reports.Add), CancellationToken.None);

        // The hash must be the lower-case hex of exactly the bytes written, and the file must hold
        // those same bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(body)), package.Sha256);
        Assert.Equal(body.Length, package.BytesWritten);
        Assert.Equal(body, File.ReadAllBytes(target));
        Assert.Equal(body.Length, reports[^1].BytesReceived);
        // With a total, the last report reaches 100 percent; without one, the percent stays null.
        Assert.Equal(withLength ? 100d : null, reports[^1].Percent);
        // Every report carries a speed, which needs a positive elapsed time at each chunk.
        Assert.All(reports, report => Assert.NotNull(report.BytesPerSecond));
    }

    [Fact]
    public async Task Downloader_throws_on_a_non_success_status()
    {
        using ServiceProvider services = TestSupport.Compose(_root, _ => new HttpResponseMessage(HttpStatusCode.InternalServerError));

        // EnsureSuccessStatusCode throws on the 500 before any target file is created.
        await Assert.ThrowsAsync<HttpRequestException>(() => services.GetRequiredService<IPackageDownloader>()
            .DownloadAsync(new Uri("https://launcher.test/package.zip"), Path.Combine(_root, "p.zip"), new SyncProgress<DownloadProgress>(_ => { }), CancellationToken.None));
    }
}
