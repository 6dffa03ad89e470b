/*
 * Asks the user to confirm a rollback after a module fails, showing the failed module, the modules
 * that succeeded and the error. Unlike the other two dialog services, this one leans towards
 * confirming. A missing main window means true, and so does a dialog closed without a result. Only
 * an explicit false from the dialog declines.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Velriro.PatchManager.Client.ViewModels;

namespace Velriro.PatchManager.Client.Services;

/// <summary>
/// Implementation of rollback dialog service
/// </summary>
public class RollbackDialogService : IRollbackDialogService
{
    /// <summary>
    /// Shows the rollback confirmation dialog
    /// </summary>
    public async Task<bool> ShowRollbackConfirmationAsync(string failedModule, System.Collections.Generic.List<string> successfulModules, string errorMessage)
    {
        var mainWindow = GetMainWindow();
        if (mainWindow == null)
        {
            return true; // Default to confirmed if no window
        }

        var viewModel = new RollbackDialogViewModel(failedModule, successfulModules, errorMessage);
        var dialog = new Views.RollbackDialog
        {
            DataContext = viewModel,
            ViewModel = viewModel
        };

        var result = await dialog.ShowDialog<bool?>(mainWindow);
        // A null result, where the dialog closes without setting one, is taken as confirmation.
        return result ?? true;
    }

    private Avalonia.Controls.Window GetMainWindow()
    {
        var app = Avalonia.Application.Current;
        // Only a classic desktop lifetime has a MainWindow to own the dialog. Otherwise the caller
        // gets the default true above.
        if (app?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
