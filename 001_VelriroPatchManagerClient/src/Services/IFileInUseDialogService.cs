using System.Threading.Tasks;

namespace Velriro.PatchManager.Client.Services;

/// <summary>
/// Service for displaying file-in-use dialogs.
/// </summary>
public interface IFileInUseDialogService
{
    /// <summary>
    /// Shows a dialog informing the user that files are locked and waits for them to close applications.
    /// </summary>
    /// <param name="filePath">The file or directory path that is locked.</param>
    /// <param name="attemptNumber">Current retry attempt number.</param>
    /// <param name="maxAttempts">Maximum number of attempts before giving up.</param>
    /// <param name="errorMessage">Optional error message with blocking process details.</param>
    /// <returns>True if files are now unlocked and operation can retry, false if user cancels.</returns>
    Task<bool> ShowFileInUseDialogAsync(string filePath, int attemptNumber, int maxAttempts, string? errorMessage = null);
}
