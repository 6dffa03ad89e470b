/*
 * Reports a failed service operation in a modal dialog owned by the desktop main window. It
 * returns true only when the dialog closes with true. A null error message reaches the view model
 * as an empty string. With no main window, nothing is shown and the result is false.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Velriro.PatchManager.Client.ViewModels;
using Velriro.PatchManager.Shared.Services;

namespace Velriro.PatchManager.Client.Services;

/// <summary>
/// Implementation of service operation dialog service
/// </summary>
public class ServiceOperationDialogService : IServiceOperationDialogService
{
    public async Task<bool> ShowServiceOperationFailureDialogAsync(string serviceName, string operationType, string errorMessage = null)
    {
        var mainWindow = GetMainWindow();
        if (mainWindow == null)
        {
            return false;
        }

        var viewModel = new ServiceOperationDialogViewModel(serviceName, operationType, errorMessage ?? string.Empty);
        var dialog = new Views.ServiceOperationDialog
        {
            DataContext = viewModel,
            ViewModel = viewModel
        };

        var result = await dialog.ShowDialog<bool?>(mainWindow);
        // A null result, where the dialog closes without setting one, counts as false.
        return result == true;
    }

    private Avalonia.Controls.Window GetMainWindow()
    {
        var app = Avalonia.Application.Current;
        // Only the classic desktop lifetime exposes a MainWindow. Any other lifetime gives null.
        if (app?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
