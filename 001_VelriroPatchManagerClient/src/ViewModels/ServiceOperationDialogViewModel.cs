/*
 * Holds the state of the dialog shown when an operation on a named service fails during patch
 * installation, and offers Retry and Cancel. The constructor fixes the title and a message built
 * from the service name and the operation. The instruction texts are rebuilt from the same fields
 * each time they are read, and each command only records the user's choice in DialogResult.
 */
using System;
using System.Reactive;
using ReactiveUI;

namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// ViewModel for service operation failure dialog
/// </summary>
public class ServiceOperationDialogViewModel : ViewModelBase
{
    private string _serviceName = string.Empty;
    private string _operationType = string.Empty;
    private string _errorMessage = string.Empty;
    private string _dialogTitle = string.Empty;
    private string _dialogMessage = string.Empty;
    private string _icon = "\uE711"; // Cancel X icon

    public string ServiceName
    {
        get => _serviceName;
        set => this.RaiseAndSetIfChanged(ref _serviceName, value);
    }

    public string OperationType
    {
        get => _operationType;
        set => this.RaiseAndSetIfChanged(ref _operationType, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public string DialogTitle
    {
        get => _dialogTitle;
        set => this.RaiseAndSetIfChanged(ref _dialogTitle, value);
    }

    public string DialogMessage
    {
        get => _dialogMessage;
        set => this.RaiseAndSetIfChanged(ref _dialogMessage, value);
    }

    public string Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    /// <summary>
    /// Lower-cases the operation so it reads well mid-sentence: an operation of "Stop" gives "You
    /// can manually stop the service...".
    /// </summary>
    public string InstructionMessage => $"You can manually {_operationType.ToLower()} the service and click 'Retry', or click 'Cancel' to abort the patch installation.";

    /// <summary>
    /// Uses the operation exactly as given, unlike the other texts, so step 3 reads "Stop the
    /// service" when the operation is "Stop".
    /// </summary>
    public string ManualStepsMessage => $"To manually manage the service:\n" +
        $"1. Open Windows Services (services.msc)\n" +
        $"2. Locate the service '{_serviceName}'\n" +
        $"3. {_operationType} the service\n" +
        $"4. Click 'Retry' to continue";

    // Output properties
    public ReactiveCommand<Unit, Unit> RetryCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    /// <summary>
    /// Null until Retry or Cancel runs, which lets code holding the view model tell "no choice yet"
    /// apart from an explicit retry (true) or cancel (false).
    /// </summary>
    public bool? DialogResult { get; private set; } = null;

    public ServiceOperationDialogViewModel(string serviceName, string operationType, string errorMessage)
    {
        _serviceName = serviceName;
        _operationType = operationType;
        _errorMessage = errorMessage;

        _dialogTitle = "Service Operation Failed";
        // Calls ToLower on the argument, so operationType must not be null or construction throws
        // a NullReferenceException.
        _dialogMessage = $"Failed to {operationType.ToLower()} the service '{serviceName}'.";

        RetryCommand = ReactiveCommand.Create(OnRetry);
        CancelCommand = ReactiveCommand.Create(OnCancel);
    }

    private void OnRetry()
    {
        this.DialogResult = true; // User chose to retry
    }

    private void OnCancel()
    {
        this.DialogResult = false; // User chose to cancel
    }
}
