/*
 * ExternalFullPackageUpdater on real zips made in the test; a small script stands in for the
 * staged updater and records its arguments.
 */
using System.IO.Compression;
using Launcher.Application.Features.Launcher;
using Launcher.Infrastructure.Game;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Launcher.Tests;

public sealed class ExternalFullPackageUpdaterTests
{
    private readonly string _root = TestSupport.TempDirectory();
    private readonly List<UpdateProgress> _reports = [];

    private string Extracted => Path.Combine(_root, "install", "extracted");

    private string MakePackage(params string[] entryNames)
    {
        string package = Path.Combine(_root, "install", "cymelor.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        using ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create);
        foreach (string name in entryNames)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name);
            entry.ExternalAttributes = unchecked((int)0x81ED0000);
            using Stream stream = entry.Open();
            stream.Write(new byte[200_000]);
        }

        return package;
    }

    private Task Run(string package) =>
        new ExternalFullPackageUpdater(Options.Create(new LauncherOptions()), NullLogger<ExternalFullPackageUpdater>.Instance)
            .StageAndRunAsync(package, _root, new SyncProgress<UpdateProgress>(_reports.Add), CancellationToken.None);

    [Fact]
    public async Task Extracts_with_cumulative_progress_and_starts_the_staged_updater_with_the_documented_arguments()
    {
        string argumentsFile = Path.Combine(_root, "updater-arguments.txt");
        TestSupport.WriteScript(Path.Combine(_root, "updater", "Launcher.Updater"), $"printf '%s\\n' \"$@\" > '{argumentsFile}'");
        string package = MakePackage("WindowsClient/CyberClient.exe", "WindowsClient/data.bin");

        await Run(package);

        Assert.All(_reports, report => Assert.Equal(UpdateStage.Extracting, report.Stage));
        Assert.Equal(0, _reports[0].BytesReceived);
        Assert.Equal(_reports.Select(report => report.BytesReceived).Order(), _reports.Select(report => report.BytesReceived));
        Assert.Equal(100d, _reports[^1].Percent);
        Assert.True(_reports.Count > 4);
        Assert.True(File.GetUnixFileMode(Path.Combine(Extracted, "WindowsClient", "CyberClient.exe")).HasFlag(UnixFileMode.UserExecute));

        string[] arguments = TestSupport.WaitForFile(argumentsFile).Split('\n');
        Assert.Equal(
            ["--package", package, "--install-root", _root, "--launcher-process-id", Environment.ProcessId.ToString(),
             "--restart-file", Environment.ProcessPath!, "--game-directory", "WindowsClient", "--extracted-package", Extracted],
            arguments[..12]);
    }

    [Fact]
    public async Task A_zip_slip_entry_is_rejected_and_the_extraction_folder_removed()
    {
        Directory.CreateDirectory(Path.Combine(_root, "updater"));
        string package = MakePackage("WindowsClient/ok.bin", "../escaped.bin");

        await Assert.ThrowsAsync<InvalidDataException>(() => Run(package));

        Assert.False(Directory.Exists(Extracted));
        Assert.False(File.Exists(Path.Combine(_root, "install", "escaped.bin")));
    }

    [Fact]
    public async Task A_missing_updater_folder_fails_before_extraction()
    {
        string package = MakePackage("WindowsClient/ok.bin");

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Run(package));

        Assert.False(Directory.Exists(Extracted));
        Assert.Empty(_reports);
    }
}
