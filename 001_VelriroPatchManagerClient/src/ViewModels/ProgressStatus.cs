namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// Represents the overall status of a patch installation progress session.
/// </summary>
public enum ProgressStatus
{
    /// <summary>
    /// Patch installation has not started yet.
    /// </summary>
    Pending,

    /// <summary>
    /// Patch installation is currently in progress.
    /// </summary>
    InProgress,

    /// <summary>
    /// Patch installation completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// Patch installation failed due to an error.
    /// </summary>
    Failed,

    /// <summary>
    /// Patch installation completed with warnings (partial success).
    /// </summary>
    Warning
}
