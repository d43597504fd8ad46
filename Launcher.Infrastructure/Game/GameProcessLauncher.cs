/*
 * Starts the installed game's executable with the game directory as its working directory, and
 * returns once the process has started, without waiting for it.
 */
using System.Diagnostics;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Domain.Game;

namespace Launcher.Infrastructure.Game;

public sealed class GameProcessLauncher : IGameProcessLauncher
{
    public Task LaunchAsync(GameInstallation installation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using Process process = Process.Start(new ProcessStartInfo
            {
                FileName = installation.ExecutablePath,
                WorkingDirectory = installation.GameDirectory,
                UseShellExecute = false,
            })
            ?? throw new InvalidOperationException("Game process could not be started.");

        return Task.CompletedTask;
    }
}
