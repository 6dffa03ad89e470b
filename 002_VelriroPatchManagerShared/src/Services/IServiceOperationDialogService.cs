using System.Threading.Tasks;

namespace Velriro.PatchManager.Shared.Services;

/// <summary>
/// Service for showing user dialogs about service operation failures.
/// </summary>
public interface IServiceOperationDialogService
{
    /// <summary>
    /// Shows a dialog asking user how to handle service operation failure.
    /// </summary>
    /// <param name="serviceName">Name of the service that failed.</param>
    /// <param name="operationType">Type of operation that failed (stop/start).</param>
    /// <param name="errorMessage">The error message from the service operation.</param>
    /// <returns>True if user wants to retry, false if user wants to continue.</returns>
    Task<bool> ShowServiceOperationFailureDialogAsync(string serviceName, string operationType, string? errorMessage = null);
}
