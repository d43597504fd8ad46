/*
 * Unpacks a full update zip into an "extracted" folder next to the package and copies the updater
 * program out of the launcher root into a fresh temporary folder. It then starts the updater with
 * the install root, this launcher's process id, a command to restart the launcher, and the
 * extracted folder. StageAndRunAsync runs these steps in that order and returns once the updater
 * has started, without waiting for it or closing the launcher. Every path built from settings or
 * archive entries goes through ResolveChildPath, which rejects anything outside its root. A failed
 * extraction removes the partial folder, and on Unix-like systems the file permissions from the
 * archive and from the updater folder are reproduced.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Compression;

namespace Launcher.Infrastructure.Game;

public sealed class ExternalFullPackageUpdater : IFullPackageUpdater
{
    /// <summary>
    /// The framework-dependent assembly is used only when the platform's native updater executable
    /// is absent.
    /// </summary>
    private const string UpdaterAssemblyName = "Launcher.Updater.dll";
    private const string WindowsUpdaterExecutableName = "Launcher.Updater.exe";
    private const string UnixUpdaterExecutableName = "Launcher.Updater";
    private const string ExtractDirectoryName = "extracted";
    /// <summary>
    /// Used as the size of both the pooled copy buffer and the FileStream's internal buffer.
    /// </summary>
    private const int BufferSize = 81920;

    private readonly LauncherOptions _options;
    private readonly ILogger<ExternalFullPackageUpdater> _logger;

    public ExternalFullPackageUpdater(
        IOptions<LauncherOptions> options,
        ILogger<ExternalFullPackageUpdater> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task StageAndRunAsync(
        string packagePath,
        string launcherRootDirectory,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        // Checks cancellation before any file is touched, so a cancelled call leaves nothing on
        // disk.
        cancellationToken.ThrowIfCancellationRequested();

        string launcherRoot = Path.GetFullPath(launcherRootDirectory);
        string packageFilePath = Path.GetFullPath(packagePath);
        string packageDirectory = Path.GetDirectoryName(packageFilePath)
            ?? throw new InvalidDataException("Update package directory could not be resolved.");
        // The extraction folder is a child of the package's own folder. Any "extracted" folder
        // already there is deleted and recreated by ExtractPackage.
        string extractDirectory = ResolveChildPath(packageDirectory, ExtractDirectoryName);
        string updaterSourceDirectory = ResolveChildPath(launcherRoot, _options.UpdaterDirectoryName);
        // Checked before extraction so that a missing updater fails fast, without unpacking a
        // large package for nothing.
        if (!Directory.Exists(updaterSourceDirectory))
        {
            throw new DirectoryNotFoundException("Updater directory was not found.");
        }

        // Extraction and copying use blocking file I/O, so they run on the thread pool to keep the
        // caller's thread free.
        await Task.Run(() => ExtractPackage(packageFilePath, extractDirectory, progress, cancellationToken), cancellationToken);

        // A new GUID in "N" format gives a unique 32-character folder per run. The running
        // updater's files therefore sit outside the install root it is told to update.
        string stagedUpdaterDirectory = Path.Combine(
            Path.GetTempPath(),
            "CymelorLauncher",
            "updater",
            Guid.NewGuid().ToString("N"));
        await Task.Run(() => CopyDirectory(updaterSourceDirectory, stagedUpdaterDirectory, cancellationToken), cancellationToken);

        // Throws before anything is started if the launcher's own path cannot be found. Disposing
        // the Process object afterwards releases only the handle; the updater keeps running.
        RestartCommand restartCommand = ResolveRestartCommand();
        using Process updaterProcess = Process.Start(CreateUpdaterStartInfo(
                stagedUpdaterDirectory,
                packageFilePath,
                launcherRoot,
                extractDirectory,
                restartCommand))
            ?? throw new InvalidOperationException("Updater process could not be started.");

        _logger.LogInformation("External updater was staged and started.");
    }

    /// <summary>
    /// Arguments are added to ArgumentList one at a time, so paths with spaces reach the updater as
    /// single arguments without manual quoting.
    /// </summary>
    private ProcessStartInfo CreateUpdaterStartInfo(
        string updaterDirectory,
        string packagePath,
        string launcherRootDirectory,
        string extractedPackageDirectory,
        RestartCommand restartCommand)
    {
        ProcessStartInfo startInfo = CreateUpdaterExecutableStartInfo(updaterDirectory);
        startInfo.WorkingDirectory = updaterDirectory;
        startInfo.UseShellExecute = false;
        startInfo.ArgumentList.Add("--package");
        startInfo.ArgumentList.Add(packagePath);
        startInfo.ArgumentList.Add("--install-root");
        startInfo.ArgumentList.Add(launcherRootDirectory);
        startInfo.ArgumentList.Add("--launcher-process-id");
        // Passes the launcher's id so the updater can tell which process is the running launcher.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--restart-file");
        startInfo.ArgumentList.Add(restartCommand.FileName);
        startInfo.ArgumentList.Add("--game-directory");
        startInfo.ArgumentList.Add(_options.GameDirectoryName);
        startInfo.ArgumentList.Add("--extracted-package");
        startInfo.ArgumentList.Add(extractedPackageDirectory);
        // Each restart argument gets its own "--restart-arg" flag, in order, so a dotnet-hosted
        // launcher passes "--restart-arg <assembly path>" and an apphost launcher passes none.
        foreach (string restartArgument in restartCommand.Arguments)
        {
            startInfo.ArgumentList.Add("--restart-arg");
            startInfo.ArgumentList.Add(restartArgument);
        }

        return startInfo;
    }

    /// <summary>
    /// Runs synchronously on a pool thread. On any failure, including cancellation, it deletes the
    /// whole extraction folder and rethrows, so a partial extraction is never left for the updater.
    /// </summary>
    private static void ExtractPackage(
        string packagePath,
        string extractDirectory,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        // Clears an earlier run's output so that stale files cannot mix with the new package.
        DeleteDirectoryIfExists(extractDirectory);
        Directory.CreateDirectory(extractDirectory);

        try
        {
            using ZipArchive archive = ZipFile.OpenRead(packagePath);
            // The total is the sum of the entries' uncompressed lengths, so progress is counted in
            // output bytes.
            long totalBytes = archive.Entries.Sum(static entry => entry.Length);
            long extractedBytes = 0;
            progress.Report(UpdateProgress.Extracting(0, totalBytes));

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rejects zip-slip entries: "../x" resolves outside the extraction folder and
                // throws, which removes the folder through the catch below.
                string targetPath = ResolveChildPath(extractDirectory, entry.FullName);

                // Entries whose name after the last slash is empty, such as "assets/", are
                // directories.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(targetPath);
                    ApplyUnixMode(entry, targetPath);
                    continue;
                }

                string? parent = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // The byte count before this entry is passed in so that progress reports stay
                // cumulative across entries.
                extractedBytes += ExtractEntry(
                    entry,
                    targetPath,
                    progress,
                    totalBytes,
                    extractedBytes,
                    cancellationToken);
                ApplyUnixMode(entry, targetPath);
            }

            // The final report always reads 100%, even for an archive of only empty files.
            progress.Report(UpdateProgress.Extracting(totalBytes, totalBytes));
        }
        catch
        {
            DeleteDirectoryIfExists(extractDirectory);
            throw;
        }
    }

    private static long ExtractEntry(
        ZipArchiveEntry entry,
        string targetPath,
        IProgress<UpdateProgress> progress,
        long totalBytes,
        long alreadyExtractedBytes,
        CancellationToken cancellationToken)
    {
        // The pool may hand out a larger array than requested, so reads use buffer.Length rather
        // than BufferSize.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        long written = 0;
        try
        {
            using Stream source = entry.Open();
            using FileStream destination = new(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize);

            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                // Cancellation is checked after each read and before the write, so a cancelled
                // copy stops within one buffer.
                cancellationToken.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, read);
                written += read;
                // Reports after every chunk, giving one report per buffer of up to about 80 KB.
                progress.Report(UpdateProgress.Extracting(alreadyExtractedBytes + written, totalBytes));
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return written;
    }

    /// <summary>
    /// Prefers the native updater executable, falls back to running Launcher.Updater.dll through
    /// the dotnet host, and throws FileNotFoundException naming the executable path when neither
    /// file exists.
    /// </summary>
    private static ProcessStartInfo CreateUpdaterExecutableStartInfo(string updaterDirectory)
    {
        string executableName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? WindowsUpdaterExecutableName
            : UnixUpdaterExecutableName;
        string executablePath = Path.Combine(updaterDirectory, executableName);
        if (File.Exists(executablePath))
        {
            return new ProcessStartInfo
            {
                FileName = executablePath,
            };
        }

        string assemblyPath = Path.Combine(updaterDirectory, UpdaterAssemblyName);
        if (File.Exists(assemblyPath))
        {
            return new ProcessStartInfo
            {
                FileName = ResolveDotnetHost(),
                ArgumentList = { assemblyPath },
            };
        }

        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("Updater executable was not found.", executablePath);
        }

        return new ProcessStartInfo
        {
            FileName = executablePath,
        };
    }

    /// <summary>
    /// Reuses the current host's full path when the launcher itself runs under dotnet. Otherwise
    /// the bare name "dotnet" is left for Process.Start to find on the search path.
    /// </summary>
    private static string ResolveDotnetHost()
    {
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath)
            && string.Equals(
                Path.GetFileNameWithoutExtension(processPath),
                "dotnet",
                StringComparison.OrdinalIgnoreCase))
        {
            return processPath;
        }

        return "dotnet";
    }

    /// <summary>
    /// Rebuilds how this launcher was started. Under an apphost, ProcessPath is the launcher itself
    /// and needs no arguments. Under "dotnet Launcher.dll", ProcessPath is the dotnet host, so the
    /// entry assembly's location is added as the single argument.
    /// </summary>
    private static RestartCommand ResolveRestartCommand()
    {
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("Current launcher process path could not be resolved.");
        }

        if (!string.Equals(
                Path.GetFileNameWithoutExtension(processPath),
                "dotnet",
                StringComparison.OrdinalIgnoreCase))
        {
            return new RestartCommand(processPath, Array.Empty<string>());
        }

        string? assemblyPath = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            throw new InvalidOperationException("Current launcher assembly path could not be resolved.");
        }

        return new RestartCommand(processPath, [assemblyPath]);
    }

    /// <summary>
    /// Directories are created first so that empty folders also appear in the copy, and existing
    /// files at the target are overwritten.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);

        foreach (string directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(targetDirectory, relativePath));
        }

        foreach (string filePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = Path.GetRelativePath(sourceDirectory, filePath);
            string targetPath = Path.Combine(targetDirectory, relativePath);
            string? parent = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            File.Copy(filePath, targetPath, overwrite: true);
            // Copies permissions so that the updater executable keeps its execute bit on Unix-like
            // systems.
            CopyUnixMode(filePath, targetPath);
        }
    }

    /// <summary>
    /// Throws for blank input and for any result outside the root; absolute inputs and ".."
    /// segments are allowed only while they stay inside.
    /// </summary>
    private static string ResolveChildPath(string rootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new InvalidDataException("Configured path cannot be empty.");
        }

        // The trailing separator stops sibling prefixes from passing: for root "/a/extracted/",
        // the path "/a/extracted-old/f" does not match.
        string root = EnsureTrailingSeparator(Path.GetFullPath(rootDirectory));
        string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));

        // Uses an ordinal, case-sensitive comparison against the normalized root.
        if (!fullPath.StartsWith(root, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Configured path escapes launcher directory.");
        }

        return fullPath;
    }

    /// <summary>
    /// Does nothing off Linux, macOS and FreeBSD, where File.SetUnixFileMode is unsupported.
    /// </summary>
    private static void ApplyUnixMode(ZipArchiveEntry entry, string path)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsFreeBSD())
        {
            return;
        }

        // Zip tools on Unix store st_mode in the upper 16 bits of the external attributes. For
        // example, 0x81ED0000 shifted right by 16 and masked with 0xFFF gives 0x1ED, which is mode
        // 0755.
        UnixFileMode mode = (UnixFileMode)((entry.ExternalAttributes >> 16) & 0xFFF);
        // Archives made without Unix attributes store zero here, so the file keeps its default
        // permissions.
        if (mode == UnixFileMode.None)
        {
            return;
        }

        try
        {
            // A failure to set the mode is ignored, so extraction continues with default
            // permissions.
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Like ApplyUnixMode, it skips non-Unix platforms and ignores I/O and access failures.
    /// </summary>
    private static void CopyUnixMode(string sourcePath, string targetPath)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsFreeBSD())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(targetPath, File.GetUnixFileMode(sourcePath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string EnsureTrailingSeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Removes the folder and its contents recursively; a missing folder is not an error.
    /// </summary>
    private static void DeleteDirectoryIfExists(string directory)
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Holds the program to restart and its arguments, in order.
    /// </summary>
    private sealed record RestartCommand(
        string FileName,
        IReadOnlyList<string> Arguments);
}
