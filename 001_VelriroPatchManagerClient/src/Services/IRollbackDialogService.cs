using System.Threading.Tasks;

namespace Velriro.PatchManager.Client.Services;

/// <summary>
/// Service for displaying rollback confirmation dialogs when patches fail.
/// </summary>
public interface IRollbackDialogService
{
    /// <summary>
    /// Shows a confirmation dialog asking if user wants to rollback after patch failure.
    /// </summary>
    /// <param name="failedModule">Name of the module that failed.</param>
    /// <param name="successfulModules">List of modules that were successfully patched before failure.</param>
    /// <param name="errorMessage">Error message describing what failed.</param>
    /// <returns>True if user chooses to rollback, false otherwise.</returns>
    Task<bool> ShowRollbackConfirmationAsync(string failedModule, System.Collections.Generic.List<string> successfulModules, string errorMessage);
}
