namespace Launcher.Application.Features.Launcher;

/// <summary>
/// Represents game package update stages.
/// </summary>
public enum UpdateStage
{
    /// <summary>
    /// Downloading package.
    /// </summary>
    Downloading,

    /// <summary>
    /// Extracting package.
    /// </summary>
    Extracting,

    /// <summary>
    /// Installing files.
    /// </summary>
    Installing,

    /// <summary>
    /// Update completed.
    /// </summary>
    Completed
}
