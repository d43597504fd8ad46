/*
 * The updater helper that ExternalFullPackageUpdater stages and starts. It waits for the launcher
 * process to exit, replaces the game directory of the install root with the extracted package
 * (an image of the install root, copied over it with Unix file modes kept), then starts the
 * launcher again with its restart arguments. Bad arguments print a usage line and touch nothing;
 * any other failure is printed on stderr. Both end with a non-zero exit code.
 */
using System.Diagnostics;

namespace Launcher.Updater;

public static class Program
{
    private const string Usage =
        "Usage: Launcher.Updater --package P --install-root R --launcher-process-id N --restart-file F " +
        "--game-directory G --extracted-package E [--restart-arg A]...";

    private static readonly string[] RequiredOptions =
    [
        "--package", "--install-root", "--launcher-process-id", "--restart-file", "--game-directory", "--extracted-package",
    ];

    public static int Main(string[] args)
    {
        Dictionary<string, string> options = new(StringComparer.Ordinal);
        List<string> restartArguments = [];
        for (int index = 0; index + 1 < args.Length && args.Length % 2 == 0; index += 2)
        {
            if (args[index] == "--restart-arg")
            {
                restartArguments.Add(args[index + 1]);
            }
            else if (RequiredOptions.Contains(args[index]))
            {
                options[args[index]] = args[index + 1];
            }
        }

        if (RequiredOptions.Any(option => !options.TryGetValue(option, out string? value) || string.IsNullOrWhiteSpace(value))
            || !int.TryParse(options["--launcher-process-id"], out int launcherProcessId))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        try
        {
            WaitForExit(launcherProcessId);

            string installRoot = Path.GetFullPath(options["--install-root"]);
            string gameDirectory = Path.GetFullPath(Path.Combine(installRoot, options["--game-directory"]));
            if (!gameDirectory.StartsWith(Path.TrimEndingDirectorySeparator(installRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Game directory escapes the install root.");
            }

            string extractedPackage = Path.GetFullPath(options["--extracted-package"]);
            if (!Directory.Exists(extractedPackage))
            {
                throw new DirectoryNotFoundException($"Extracted package was not found: {extractedPackage}");
            }

            // Stale game files go with the old directory; the package brings the whole new one.
            if (Directory.Exists(gameDirectory))
            {
                Directory.Delete(gameDirectory, recursive: true);
            }

            CopyDirectory(extractedPackage, installRoot);

            ProcessStartInfo restart = new(options["--restart-file"])
            {
                WorkingDirectory = installRoot,
                UseShellExecute = false,
            };
            restartArguments.ForEach(restart.ArgumentList.Add);
            using Process? launcher = Process.Start(restart);
            Console.WriteLine("Update installed; launcher restarted.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Update failed: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// An id that no longer runs belongs to a launcher that has already exited.
    /// </summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using Process launcher = Process.GetProcessById(processId);
            launcher.WaitForExit();
        }
        catch (ArgumentException)
        {
        }
    }

    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        foreach (string directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(targetDirectory, Path.GetRelativePath(sourceDirectory, directory)));
        }

        foreach (string filePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string targetPath = Path.Combine(targetDirectory, Path.GetRelativePath(sourceDirectory, filePath));
            File.Copy(filePath, targetPath, overwrite: true);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(targetPath, File.GetUnixFileMode(filePath));
            }
        }
    }
}
