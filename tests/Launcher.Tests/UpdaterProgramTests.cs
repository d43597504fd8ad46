/*
 * The Launcher.Updater program against temp folders, with the id of a process that has exited and
 * a small restart script.
 */
using System.Diagnostics;

namespace Launcher.Tests;

/// <summary>
/// Runs the updater entry point in-process against a temp root, checking that a full argument set
/// replaces the game directory and runs the restart script, and that missing options fail without
/// deleting anything.
/// </summary>
public sealed class UpdaterProgramTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp root.
    /// </summary>
    private readonly string _root = TestSupport.TempDirectory();

    [Fact]
    public void Replaces_the_game_directory_and_restarts_the_launcher_with_its_arguments()
    {
        // A file that exists only in the old game directory shows that the directory was replaced,
        // not merged.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "WindowsClient")).FullName, "stale.txt"), "old");
        string extracted = Path.Combine(_root, "install", "extracted");
        TestSupport.WriteScript(Path.Combine(extracted, "WindowsClient", "CyberClient.exe"), "true");
        File.WriteAllText(Path.Combine(extracted, "WindowsClient", "version_hash.txt"), "v2");
        string restartedFile = Path.Combine(_root, "restarted.txt");
        string restart = TestSupport.WriteScript(Path.Combine(_root, "launcher.sh"), $"echo \"$PWD $@\" > '{restartedFile}'");
        using Process exited = Process.Start("true");
        // Waiting first means the id names no running process when Main starts.
        exited.WaitForExit();

        int exitCode = Launcher.Updater.Program.Main(
        [
            "--package", Path.Combine(_root, "install", "cymelor.zip"), "--install-root", _root,
            "--launcher-process-id", exited.Id.ToString(), "--restart-file", restart, "--game-directory", "WindowsClient",
            "--extracted-package", extracted, "--restart-arg", "a b", "--restart-arg", "c",
        ]);

        Assert.Equal(0, exitCode);
        Assert.False(File.Exists(Path.Combine(_root, "WindowsClient", "stale.txt")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(_root, "WindowsClient", "version_hash.txt")));
        Assert.True(File.GetUnixFileMode(Path.Combine(_root, "WindowsClient", "CyberClient.exe")).HasFlag(UnixFileMode.UserExecute));
        // The script echoes its working directory and arguments, so this expects the restart to
        // run in the install root with "a b" and "c". The file is polled because the script runs
        // as a separate process.
        Assert.Equal($"{_root} a b c", TestSupport.WaitForFile(restartedFile).Trim());
    }

    [Fact]
    public void A_missing_argument_ends_with_usage_and_touches_nothing()
    {
        string game = Directory.CreateDirectory(Path.Combine(_root, "WindowsClient")).FullName;

        // Package, process id, restart file and extracted package are all absent.
        int exitCode = Launcher.Updater.Program.Main(["--install-root", _root, "--game-directory", "WindowsClient"]);

        Assert.NotEqual(0, exitCode);
        Assert.True(Directory.Exists(game));
    }
}
