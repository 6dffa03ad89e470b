/*
 * Shows a modal dialog for a file that is in use, with the attempt count and error, and owns it by
 * the desktop main window. It returns true only when the dialog closes with true. With no main
 * window, nothing is shown and the result is false.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Velriro.PatchManager.Client.ViewModels;

namespace Velriro.PatchManager.Client.Services;

/// <summary>
/// Implementation of file in use dialog service
/// </summary>
public class FileInUseDialogService : IFileInUseDialogService
{
    public async Task<bool> ShowFileInUseDialogAsync(string filePath, int attemptNumber, int maxAttempts, string errorMessage = null)
    {
        var mainWindow = GetMainWindow();
        if (mainWindow == null)
        {
            return false;
        }

        var viewModel = new FileInUseDialogViewModel(filePath, attemptNumber, maxAttempts, errorMessage ?? string.Empty);
        var dialog = new Views.FileInUseDialog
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
        // Only the classic desktop lifetime exposes a MainWindow. Any other lifetime, or no
        // running application, gives null.
        if (app?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
