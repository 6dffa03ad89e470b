/*
 * Holds the state of the dialog shown after a patch installation fails part way: the failed
 * module, the modules patched before it and the error text. The constructor fixes the title and
 * main message. The read-only message properties rebuild their text from the module list each time
 * they are read. The two commands only record the user's choice in DialogResult, where code
 * holding the view model can read it.
 */
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;


namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// ViewModel for rollback decision dialog when patch installation fails
/// </summary>
public class RollbackDialogViewModel : ViewModelBase
{
    private string _failedModule = string.Empty;
    /// <summary>
    /// The constructor swaps a null argument for an empty list, so the message properties below can
    /// read Count and join the list without a null check.
    /// </summary>
    private List<string> _successfulModules = new();
    private string _errorMessage = string.Empty;
    private string _dialogTitle = string.Empty;
    private string _dialogMessage = string.Empty;
    private string _icon = "\uE7BA"; // Warning triangle

    public string FailedModule
    {
        get => _failedModule;
        set => this.RaiseAndSetIfChanged(ref _failedModule, value);
    }

    public List<string> SuccessfulModules
    {
        get => _successfulModules;
        set => this.RaiseAndSetIfChanged(ref _successfulModules, value);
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
    /// Decides between the message branches below; with an empty list each one falls back to its
    /// no-success text or to an empty string.
    /// </summary>
    public bool HasSuccessfulModules => _successfulModules.Count > 0;

    public string SuccessfulModulesMessage
    {
        get
        {
            if (!HasSuccessfulModules)
                return "No modules were successfully patched.";

            // Puts each module on its own indented, bulleted line; for the list A, B the result is
            // the header line, then "  • A" and "  • B" on separate lines.
            return "Successfully patched modules:\n  • " + string.Join("\n  • ", _successfulModules);
        }
    }

    public string RollbackWarningMessage =>
        "⚠️ If you choose to rollback:\n" +
        "• All services will be stopped\n" +
        "• ALL patched modules will be reverted to their previous state\n" +
        "• Services will be restarted\n" +
        "• The system will return to its state before patch installation began";

    public string KeepPatchesMessage
    {
        get
        {
            if (!HasSuccessfulModules)
                return "";

            // Reads the _failedModule field, so a later change made through FailedModule appears
            // the next time this text is read.
            return $"✓ If you choose to keep successful patches:\n" +
                   $"• Successfully patched modules will remain updated\n" +
                   $"• The '{_failedModule}' module will remain in its original state\n" +
                   $"• You can retry patching the failed module later";
        }
    }

    public string RecommendationMessage
    {
        get
        {
            if (!HasSuccessfulModules)
                return "💡 Recommendation:\n" +
                       "Since no modules were successfully patched, rollback will simply clean up any\n" +
                       "partial changes made during the failed patch attempt.";

            return $"💡 Recommendation:\n" +
                   "If you're unsure, choosing 'Rollback All' is the safest option as it returns\n" +
                   "your system to a known working state.";
        }
    }

    // Output properties
    public ReactiveCommand<Unit, Unit> RollbackCommand { get; }
    public ReactiveCommand<Unit, Unit> KeepCommand { get; }
    /// <summary>
    /// Stays null until either command runs, so null means no choice has been made yet; running a
    /// command again overwrites the earlier value.
    /// </summary>
    public bool? DialogResult { get; private set; } = null;

    public RollbackDialogViewModel(string failedModule, List<string> successfulModules, string errorMessage)
    {
        // Fields are set directly rather than through the properties, so no change notifications
        // fire while the object is still being built.
        _failedModule = failedModule;
        _successfulModules = successfulModules ?? new List<string>();
        _errorMessage = errorMessage;

        _dialogTitle = "Patch Installation Failed - Rollback Decision Required";

        // The message depends on the count: with two successful modules it reads "2 module(s) were
        // successfully patched..." and offers both choices, while with none it only states that
        // nothing was patched.
        if (_successfulModules.Count > 0)
        {
            _dialogMessage = $"The patch installation failed while processing the '{failedModule}' module.\n\n" +
                           $"{_successfulModules.Count} module(s) were successfully patched before the failure occurred.\n\n" +
                           $"You can choose to rollback ALL modules to their previous state, or keep the successfully patched modules intact.";
        }
        else
        {
            _dialogMessage = $"The patch installation failed while processing the '{failedModule}' module.\n\n" +
                           $"No modules were successfully patched before the failure.";
        }

        // ReactiveCommand.Create wraps each handler as a synchronous command that takes and
        // returns Unit, which lets the dialog's buttons bind to it.
        RollbackCommand = ReactiveCommand.Create(OnRollback);
        KeepCommand = ReactiveCommand.Create(OnKeep);
    }

    private void OnRollback()
    {
        this.DialogResult = true; // User chose to rollback
    }

    private void OnKeep()
    {
        this.DialogResult = false; // User chose to keep successful patches
    }
}
