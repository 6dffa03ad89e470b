/*
 * Backs the patch client's completion page by turning one PatchResult into bindable properties and
 * two observable collections for the view. Until SetResult is called, the page shows the success
 * defaults held in the fields, and its paths are built from the clock at construction. Many
 * display properties are computed from others and have no setter, so SetResult raises their change
 * notifications by hand after it sets the properties they read. The commands open the log, copy
 * paths through the main window's clipboard, exit the process or restart the machine, and all but
 * Exit catch and drop their own exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reactive;
using ReactiveUI;
using Velriro.PatchManager.Shared.Models;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// The initial field values make a fresh instance look like a successful run, so any view shown
    /// before SetResult reports success with zero counts.
    /// </summary>
    public class CompletionViewModel : ViewModelBase
    {
        private bool _isSuccessful = true;
        private string _resultMessage = "Patch applied successfully!";
        private string _summaryText = "All modules have been updated successfully. Your Velriro Forensic Tools products are now up to date.";
        private DateTime _completionTime = DateTime.Now;
        private TimeSpan _totalDuration = TimeSpan.FromMinutes(2);
        private string _backupLocation = string.Empty;
        private string _logFileLocation = string.Empty;
        private int _patchesApplied = 0;
        private int _modulesUpdated = 0;
        private string _moduleSectionTitle = "Modules Updated";
        private bool _rollbackOccurred = false;

        /// <summary>
        /// Refilled from scratch on every SetResult call, with one entry per module result in the
        /// same order.
        /// </summary>
        public ObservableCollection<ModuleSummary> ModuleResults { get; } = new();
        public ObservableCollection<string> RecommendedActions { get; } = new();

        /// <summary>
        /// Builds each command over its private handler and seeds both paths; SetResult later
        /// replaces both paths.
        /// </summary>
        public CompletionViewModel()
        {
            ViewLogCommand = ReactiveCommand.Create(ViewLog);
            CreateRollbackShortcutCommand = ReactiveCommand.Create(CreateRollbackShortcut);
            ExitCommand = ReactiveCommand.Create(Exit);
            CopyBackupLocationCommand = ReactiveCommand.Create(CopyBackupLocation);
            CopyLogLocationCommand = ReactiveCommand.Create(CopyLogLocation);
            CopyRestoreInstallerLocationCommand = ReactiveCommand.Create(CopyRestoreInstallerLocation);
            RestartCommand = ReactiveCommand.Create(Restart);

            // The backup path carries the construction time to the second, so two instances built
            // a second apart point at different folders even though neither folder is created
            // here.
            _backupLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Velriro Forensic Tools",
                "Backups",
                $"backup-{DateTime.Now:yyyyMMdd-HHmmss}");

            // The log name holds only the date, so every run on the same day shares one file name.
            _logFileLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VelriroPatchManager",
                "Logs",
                "PatchLogs",
                $"patch-client-{DateTime.Now:yyyyMMdd}.log");

            _patchesApplied = 0;
            _modulesUpdated = 0;
        }

        public bool IsSuccessful
        {
            get => _isSuccessful;
            set => this.RaiseAndSetIfChanged(ref _isSuccessful, value);
        }

        public string ResultMessage
        {
            get => _resultMessage;
            set => this.RaiseAndSetIfChanged(ref _resultMessage, value);
        }

        public string SummaryText
        {
            get => _summaryText;
            set => this.RaiseAndSetIfChanged(ref _summaryText, value);
        }

        public DateTime CompletionTime
        {
            get => _completionTime;
            set => this.RaiseAndSetIfChanged(ref _completionTime, value);
        }

        /// <summary>
        /// Fixed 24-hour format that does not depend on culture, so 2:05:09 PM reads as 14:05:09.
        /// </summary>
        public string CompletionTimeText => CompletionTime.ToString("yyyy-MM-dd HH:mm:ss");

        public TimeSpan TotalDuration
        {
            get => _totalDuration;
            set => this.RaiseAndSetIfChanged(ref _totalDuration, value);
        }

        /// <summary>
        /// Minutes and Seconds are components of the span, not totals, so a span of 1 h 5 m 3 s is
        /// shown as "5m 3s".
        /// </summary>
        public string TotalDurationText => $"{TotalDuration.Minutes}m {TotalDuration.Seconds}s";

        /// <summary>
        /// These four values change with IsSuccessful, but only SetResult raises their change
        /// notifications.
        /// </summary>
        public string ResultIcon => IsSuccessful ? "\uE73E" : "\uE783";
        public string ResultColor => IsSuccessful ? "#107C10" : "#D13438";
        public string PageTitle => IsSuccessful ? "Installation Complete!" : "Installation Failed!";
        public string PageSubtitle => IsSuccessful ? "All patches have been successfully applied" : "The patch installation encountered errors. Please review the details below and check the log file for more information.";

        public string BackupLocation
        {
            get => _backupLocation;
            set => this.RaiseAndSetIfChanged(ref _backupLocation, value);
        }

        public string LogFileLocation
        {
            get => _logFileLocation;
            set => this.RaiseAndSetIfChanged(ref _logFileLocation, value);
        }

        public int PatchesApplied
        {
            get => _patchesApplied;
            set => this.RaiseAndSetIfChanged(ref _patchesApplied, value);
        }

        public int ModulesUpdated
        {
            get => _modulesUpdated;
            set => this.RaiseAndSetIfChanged(ref _modulesUpdated, value);
        }

        public string ModuleSectionTitle
        {
            get => _moduleSectionTitle;
            set => this.RaiseAndSetIfChanged(ref _moduleSectionTitle, value);
        }

        public bool RollbackOccurred
        {
            get => _rollbackOccurred;
            set => this.RaiseAndSetIfChanged(ref _rollbackOccurred, value);
        }
        /// <summary>
        /// InstallationTime, CompletionMessage, BackupFolderLocation and RestoreInstallerLocation
        /// are aliases that read the same data under other names; RestoreInstallerLocation returns
        /// the backup path.
        /// </summary>
        public string InstallationTime => TotalDurationText;
        /// <summary>
        /// Auto-property with no notification of its own, which is why SetResult raises
        /// BackupCreated after assigning it.
        /// </summary>
        public bool BackupCreated { get; private set; }
        public string CompletionMessage => SummaryText;
        /// <summary>
        /// Always true, so any restart prompt bound to it is shown whatever the outcome.
        /// </summary>
        public bool RequiresRestart => true;
        public string BackupFolderLocation => BackupLocation;
        /// <summary>
        /// Gives the folder that holds the log file; GetDirectoryName returns null for a root path,
        /// and then the full path is used instead.
        /// </summary>
        public string LogFolderLocation => string.IsNullOrEmpty(LogFileLocation) ? string.Empty : Path.GetDirectoryName(LogFileLocation) ?? LogFileLocation;
        public string RestoreInstallerLocation => BackupLocation;

        public ReactiveCommand<Unit, Unit> ViewLogCommand { get; }
        public ReactiveCommand<Unit, Unit> CreateRollbackShortcutCommand { get; }
        public ReactiveCommand<Unit, Unit> ExitCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyBackupLocationCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyLogLocationCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyRestoreInstallerLocationCommand { get; }
        public ReactiveCommand<Unit, Unit> RestartCommand { get; }

        /// <summary>
        /// Opens the log through the shell's default handler for the file type; if the file is
        /// missing, nothing happens and no message is shown.
        /// </summary>
        private void ViewLog()
        {
            try
            {
                if (File.Exists(LogFileLocation))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = LogFileLocation,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        private void CreateRollbackShortcut()
        {
            try
            {
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var shortcutPath = Path.Combine(desktopPath, "GarriZo Rollback.lnk");
            }
            catch (Exception)
            {
                // Error handling - non-critical operation, failure is acceptable
            }
        }

        /// <summary>
        /// Ends the process at once with exit code 0, whatever the result shown.
        /// </summary>
        private void Exit()
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Async void, so any exception thrown after the await could not reach the caller; the try
        /// block catches it here.
        /// </summary>
        private async void CopyBackupLocation()
        {
            try
            {
                // The main window is looked up on every call, and with no desktop lifetime or no
                // window the clipboard stays null and the copy is skipped.
                if (!string.IsNullOrEmpty(BackupFolderLocation))
                {
                    var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(
                        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

                    var clipboard = topLevel?.Clipboard;
                    if (clipboard != null)
                    {
                        await clipboard.SetTextAsync(BackupFolderLocation);
                    }
                }
            }
            catch (Exception)
            {
                // Error handling - clipboard failure is non-critical
            }
        }

        /// <summary>
        /// Copies the folder of the log rather than the log file itself.
        /// </summary>
        private async void CopyLogLocation()
        {
            try
            {
                if (!string.IsNullOrEmpty(LogFolderLocation))
                {
                    var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(
                        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

                    var clipboard = topLevel?.Clipboard;
                    if (clipboard != null)
                    {
                        await clipboard.SetTextAsync(LogFolderLocation);
                    }
                }
            }
            catch (Exception)
            {
                // Error handling - clipboard failure is non-critical
            }
        }

        /// <summary>
        /// Copies the backup path under a different label, since RestoreInstallerLocation returns
        /// BackupLocation.
        /// </summary>
        private async void CopyRestoreInstallerLocation()
        {
            try
            {
                if (!string.IsNullOrEmpty(RestoreInstallerLocation))
                {
                    var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(
                        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);

                    var clipboard = topLevel?.Clipboard;
                    if (clipboard != null)
                    {
                        await clipboard.SetTextAsync(RestoreInstallerLocation);
                    }
                }
            }
            catch (Exception)
            {
                // Error handling - clipboard failure is non-critical
            }
        }

        /// <summary>
        /// Runs the Windows shutdown tool with /r and /t 0, which restarts the machine with no
        /// delay, and starts it without a window.
        /// </summary>
        private void Restart()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t 0",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception)
            {
                // Error handling - restart failure is non-critical
            }
        }

        /// <summary>
        /// Builds the per-module status line; only the rollback-failed, skipped and unknown cases
        /// take text from the result, and each has a fixed fallback for when that text is null.
        /// </summary>
        private string GetModuleStatusMessage(ModulePatchResult moduleResult)
        {
            return moduleResult.Status switch
            {
                ModuleStatus.PatchedSuccessfully => "Successfully completed",
                ModuleStatus.PatchFailed => "Installation failed",
                ModuleStatus.RolledBackSuccessfully => "Rolled back successfully",
                ModuleStatus.RollbackFailed => moduleResult.RollbackInfo?.Message ?? "Rollback failed - see logs",
                ModuleStatus.Skipped => moduleResult.StatusMessage ?? "Skipped - not attempted",
                _ => moduleResult.StatusMessage ?? "Unknown status"
            };
        }

        /// <summary>
        /// Fills the whole page from one result and can be called again, since every collection is
        /// cleared and every field it uses is reassigned.
        /// </summary>
        public void SetResult(PatchResult result)
        {
            IsSuccessful = result.IsSuccess;
            // ResultMessage always takes one of two fixed texts; result.Message feeds SummaryText
            // instead.
            ResultMessage = result.IsSuccess ? "Patch applied successfully!" : "Patch application failed";

            if (result.IsSuccess)
            {
                SummaryText = result.Message ?? "All modules have been updated successfully. Your Velriro Forensic Tools products are now up to date.";
            }
            else
            {
                // Failed summary example: with 2 errors and 1 module whose IsSuccess is false, and
                // no Message, it reads "Installation failed with 2 error(s). 1 module(s) failed to
                // update. Please check the log file for detailed error information."; with 0
                // failed modules the middle sentence is left out.
                var errorCount = result.Errors.Count;
                var failedModules = result.ModuleResults.Where(m => !m.IsSuccess).Count();
                SummaryText = result.Message ?? $"Installation failed with {errorCount} error(s). {(failedModules > 0 ? $"{failedModules} module(s) failed to update. " : "")}Please check the log file for detailed error information.";
            }

            // These must be set before the notifications below so that the view reads the new
            // values.
            CompletionTime = result.EndTime;
            TotalDuration = result.Duration;

            // The icon, colour, title, subtitle and the time and duration texts have no setter of
            // their own, so nothing else tells the view that they changed after IsSuccessful,
            // CompletionTime and TotalDuration were set.
            this.RaisePropertyChanged(nameof(ResultIcon));
            this.RaisePropertyChanged(nameof(ResultColor));
            this.RaisePropertyChanged(nameof(PageTitle));
            this.RaisePropertyChanged(nameof(PageSubtitle));
            this.RaisePropertyChanged(nameof(CompletionTimeText));
            this.RaisePropertyChanged(nameof(TotalDurationText));
            this.RaisePropertyChanged(nameof(InstallationTime));

            // A backup counts as created only when BackupInfo exists and carries a non-empty
            // location; otherwise the path is cleared, and the copy commands then do nothing.
            if (result.BackupInfo != null && !string.IsNullOrEmpty(result.BackupInfo.BackupLocation))
            {
                BackupLocation = result.BackupInfo.BackupLocation;
                BackupCreated = true;
            }
            else
            {
                BackupLocation = string.Empty;
                BackupCreated = false;
            }
            // The three aliases have no setter, so the view only sees the new backup state through
            // these explicit raises.
            this.RaisePropertyChanged(nameof(BackupCreated));
            this.RaisePropertyChanged(nameof(BackupFolderLocation));
            this.RaisePropertyChanged(nameof(RestoreInstallerLocation));

            // Set to 1 on every call, whatever the result.
            PatchesApplied = 1;
            // Only whether RollbackResult exists is checked here, not whether the rollback worked;
            // the recommended actions below look at how well it went.
            RollbackOccurred = result.RollbackResult != null;

            // The section title follows the result: success wins, then a rollback, then the
            // generic failure heading.
            if (result.IsSuccess)
            {
                ModuleSectionTitle = "Modules Updated";
            }
            else if (RollbackOccurred)
            {
                ModuleSectionTitle = "Rollback Status";
            }
            else
            {
                ModuleSectionTitle = "Module Status";
            }

            ModuleResults.Clear();
            foreach (var moduleResult in result.ModuleResults)
            {
                var statusMessage = GetModuleStatusMessage(moduleResult);

                // A module counts as successful only with status PatchedSuccessfully, which is a
                // stricter test than the IsSuccess flag used for the failed count in the summary.
                ModuleResults.Add(new ModuleSummary
                {
                    ModuleName = moduleResult.ModuleName,
                    IsSuccessful = moduleResult.Status == ModuleStatus.PatchedSuccessfully,
                    FilesUpdated = moduleResult.FilesAdded + moduleResult.FilesModified + moduleResult.FilesDeleted,
                    FoldersUpdated = moduleResult.DirectoriesAdded + moduleResult.DirectoriesModified + moduleResult.DirectoriesDeleted,
                    Message = statusMessage,
                    ModuleStatus = moduleResult.Status,
                    RollbackOccurred = moduleResult.WasRolledBack
                });
            }

            // Counts only summaries marked successful, so rolled-back or skipped modules never add
            // to the total.
            ModulesUpdated = ModuleResults.Count(m => m.IsSuccessful);

            // Rebuilt from CompletionTime, not the clock, so the path names the log of the day the
            // patch finished even if the page opens later.
            LogFileLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VelriroPatchManager",
                "Logs",
                "PatchLogs",
                $"patch-client-{CompletionTime:yyyyMMdd}.log");
            // LogFolderLocation is computed from LogFileLocation and has no setter, so it needs
            // its own notification.
            this.RaisePropertyChanged(nameof(LogFolderLocation));

            // A success gives three fixed actions; a failure always starts with the review line
            // and then depends on whether a rollback happened.
            RecommendedActions.Clear();
            if (IsSuccessful)
            {
                RecommendedActions.Add("Restart any Velriro Forensic Tools applications that were running");
                RecommendedActions.Add("Test the updated modules to ensure proper functionality");
                RecommendedActions.Add("Keep the backup files until you're satisfied with the update");
            }
            else
            {
                RecommendedActions.Add("Review the error log for details about the failure");
                
                if (result.RollbackResult != null)
                {
                    if (result.RollbackResult.IsFullySuccessful)
                    {
                        RecommendedActions.Add("All changes have been rolled back - system is in original state");
                    }
                    else if (result.RollbackResult.FilesRestoreSuccess && result.RollbackResult.ServicesFailedToStart.Count > 0)
                    {
                        RecommendedActions.Add($"Files restored successfully, but manually start these services: {string.Join(", ", result.RollbackResult.ServicesFailedToStart)}");
                    }
                    else if (!result.RollbackResult.FilesRestoreSuccess)
                    {
                        RecommendedActions.Add("⚠\uFE0F Rollback failed - system may be in inconsistent state");
                        RecommendedActions.Add("Check the log file for detailed error information");
                    }
                }
                else
                {
                    RecommendedActions.Add("Check the log file for detailed error information");
                    RecommendedActions.Add("Consider rolling back if partial changes were made");
                }
            }
        }
    }

    /// <summary>
    /// Display row for one module, filled once from a module result in SetResult; its icon, color
    /// and summary text are computed from the stored status and counts.
    /// </summary>
    public class ModuleSummary : ReactiveObject
    {
        private string _moduleName = string.Empty;
        private bool _isSuccessful;
        private int _filesUpdated;
        private int _foldersUpdated;
        private string _message = string.Empty;
        private ModuleStatus _moduleStatus;
        private bool _rollbackOccurred;

        public string ModuleName
        {
            get => _moduleName;
            set => this.RaiseAndSetIfChanged(ref _moduleName, value);
        }

        public bool IsSuccessful
        {
            get => _isSuccessful;
            set => this.RaiseAndSetIfChanged(ref _isSuccessful, value);
        }

        public int FilesUpdated
        {
            get => _filesUpdated;
            set => this.RaiseAndSetIfChanged(ref _filesUpdated, value);
        }

        public int FoldersUpdated
        {
            get => _foldersUpdated;
            set => this.RaiseAndSetIfChanged(ref _foldersUpdated, value);
        }

        public string Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }

        /// <summary>
        /// StatusIcon, StatusColor and UpdateSummary are computed from the status, so setting it
        /// raises all three; RaiseAndSetIfChanged alone would only notify ModuleStatus.
        /// </summary>
        public ModuleStatus ModuleStatus
        {
            get => _moduleStatus;
            set 
            { 
                this.RaiseAndSetIfChanged(ref _moduleStatus, value);
                this.RaisePropertyChanged(nameof(StatusIcon));
                this.RaisePropertyChanged(nameof(StatusColor));
                this.RaisePropertyChanged(nameof(UpdateSummary));
            }
        }

        /// <summary>
        /// Raises UpdateSummary too, though the summary text itself does not read this flag.
        /// </summary>
        public bool RollbackOccurred
        {
            get => _rollbackOccurred;
            set 
            { 
                this.RaiseAndSetIfChanged(ref _rollbackOccurred, value);
                this.RaisePropertyChanged(nameof(UpdateSummary));
            }
        }

        /// <summary>
        /// Each known status has its own glyph, and any other value falls back to a default glyph.
        /// </summary>
        public string StatusIcon => ModuleStatus switch
        {
            ModuleStatus.PatchedSuccessfully => "\uE73E",
            ModuleStatus.PatchFailed => "\uE783",
            ModuleStatus.RolledBackSuccessfully => "\uE7A7",
            ModuleStatus.RollbackFailed => "\uE814",
            ModuleStatus.Skipped => "\uE711",
            _ => "\uE946"
        };

        /// <summary>
        /// The skipped status and any unknown status share one color, and the two failure statuses
        /// share another.
        /// </summary>
        public string StatusColor => ModuleStatus switch
        {
            ModuleStatus.PatchedSuccessfully => "#107C10",
            ModuleStatus.PatchFailed => "#D13438",
            ModuleStatus.RolledBackSuccessfully => "#FF8C00",
            ModuleStatus.RollbackFailed => "#D13438",
            ModuleStatus.Skipped => "#6C757D",
            _ => "#6C757D"
        };

        /// <summary>
        /// Empty for any module not patched successfully; otherwise it lists only the counts above
        /// zero and picks singular or plural, so 1 file and 3 folders give "1 file, 3 folders",
        /// while 0 and 0 give an empty string.
        /// </summary>
        public string UpdateSummary
        {
            get
            {
                if (ModuleStatus != ModuleStatus.PatchedSuccessfully)
                    return string.Empty;

                var parts = new System.Collections.Generic.List<string>();
                if (FilesUpdated > 0)
                    parts.Add($"{FilesUpdated} file{(FilesUpdated != 1 ? "s" : "")}");
                if (FoldersUpdated > 0)
                    parts.Add($"{FoldersUpdated} folder{(FoldersUpdated != 1 ? "s" : "")}");

                return parts.Count > 0 ? string.Join(", ", parts) : string.Empty;
            }
        }
    }
}
