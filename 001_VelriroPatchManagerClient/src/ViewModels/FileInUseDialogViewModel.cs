/*
 * Holds the text and choice for a dialog shown when a file cannot be replaced because another
 * process has it open. The constructor fixes the title and main message from the file name, while
 * the attempt, instruction and path strings are computed from the fields on each read.
 * RetryCommand and CancelCommand only record true or false in DialogResult, which stays null until
 * one of them runs. Closing the dialog and acting on the result happen outside this class.
 */
using System.Reactive;
using ReactiveUI;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// ViewModel for the file-in-use dialog that appears when a file cannot be updated during patch application.
    /// </summary>
    public class FileInUseDialogViewModel : ViewModelBase
    {
        private string _filePath = string.Empty;
        private string _errorMessage = string.Empty;
        private string _dialogTitle = string.Empty;
        private string _dialogMessage = string.Empty;
        private string _icon = "\uE711";
        private int _attemptNumber = 1;
        private int _maxAttempts = 3;

        public FileInUseDialogViewModel(string filePath, int attemptNumber, int maxAttempts, string errorMessage)
        {
            _filePath = filePath;
            _attemptNumber = attemptNumber;
            _maxAttempts = maxAttempts;
            _errorMessage = errorMessage;
            _dialogTitle = "File In Use - Cannot Apply Patch";
            // Built once here from the file name alone, so bin\svc.dll shows as svc.dll; later
            // changes to FilePath do not update this message.
            _dialogMessage = $"The file '{System.IO.Path.GetFileName(filePath)}' is currently in use by another process and cannot be updated.";
            
            RetryCommand = ReactiveCommand.Create(OnRetry);
            CancelCommand = ReactiveCommand.Create(OnCancel);
        }

        public string FilePath
        {
            get => _filePath;
            set => this.RaiseAndSetIfChanged(ref _filePath, value);
        }

        public int AttemptNumber
        {
            get => _attemptNumber;
            set => this.RaiseAndSetIfChanged(ref _attemptNumber, value);
        }

        public int MaxAttempts
        {
            get => _maxAttempts;
            set => this.RaiseAndSetIfChanged(ref _maxAttempts, value);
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
        /// These computed strings read the fields directly and raise no change notification when
        /// AttemptNumber, MaxAttempts or FilePath change; with 2 and 3 this reads "Manual retry
        /// attempt 2 of 3".
        /// </summary>
        public string AttemptInfoMessage => $"Manual retry attempt {_attemptNumber} of {_maxAttempts}";

        public string InstructionMessage => "Please ensure the application is not in use and all related services are stopped, then click 'Retry' to continue the patch installation.";

        public string ManualStepsMessage => $"To resolve this issue:\n1. Close any applications using this file\n2. Stop all related services (if applicable)\n3. Ensure '{System.IO.Path.GetFileName(_filePath)}' is not locked\n4. Click 'Retry' to continue the installation";

        public string FilePathDisplay => $"File path: {_filePath}";

        public ReactiveCommand<Unit, Unit> RetryCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public bool? DialogResult { get; private set; }

        private void OnRetry()
        {
            DialogResult = true;
        }

        private void OnCancel()
        {
            DialogResult = false;
        }
    }
}
