namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// Represents the status of a validation check in the prechecks panel.
/// </summary>
public enum CheckStatus
{
    /// <summary>
    /// Check is currently in progress.
    /// </summary>
    InProgress,

    /// <summary>
    /// Check completed successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Check completed with a warning (non-critical issue).
    /// </summary>
    Warning,

    /// <summary>
    /// Check failed with an error.
    /// </summary>
    Failed
}
