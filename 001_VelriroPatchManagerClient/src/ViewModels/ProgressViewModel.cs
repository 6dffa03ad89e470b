using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Client.Core;
using Velriro.PatchManager.Client.Services;
using Velriro.PatchManager.Shared.Models;
using ReactiveUI;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// Each instance drives exactly one patch run, started from its constructor, so a new run needs
    /// a new view model. All state here is changed from the progress callback and from the async
    /// method's continuation, with no locking of its own.
    /// </summary>
    public class ProgressViewModel : ViewModelBase
    {
        /// <summary>
        /// Optional: every use goes through a null-conditional call, so without a logger only the
        /// UI log and the consolidated file log record anything.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger? _logger;
        /// <summary>
        /// Taken from the ServiceContainer in the constructor before the run starts, so
        /// StartPatchingAsync and Cancel both see the same engine instance.
        /// </summary>
        private readonly PatchEngine _patchEngine;
        /// <summary>
        /// Optional source of backup settings; when it is null, StartPatchingAsync asks for a
        /// backup and passes no explicit backup path.
        /// </summary>
        private readonly ConfigurationViewModel? _configurationViewModel;
        
        /// <summary>
        /// Holds real modules in the order their first message arrives, plus pseudo-modules.
        /// "Stopping Services" is inserted at index 0, while "Starting Services" and "Rollback" are
        /// appended. Every lookup is by exact, case-sensitive name, so two modules with the same
        /// name would collapse into the first one.
        /// </summary>
        public ObservableCollection<ModuleProgress> ModuleProgresses { get; } = new();
        
        /// <summary>
        /// Backing fields for the bound properties below; each is changed only through its property
        /// so that ReactiveUI raises change notifications.
        /// </summary>
        private string _currentOperation = "Initializing...";
        private double _overallProgress;
        private bool _isCompleted;
        private bool _isSuccessful;
        private string _resultMessage = string.Empty;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Assigned only in HandlePatchResult, so it stays null when validation, the engine call or
        /// a cancellation ends the run through an exception.
        /// </summary>
        private PatchResult? _patchResult;
        /// <summary>
        /// Zero means "not known yet". It is set from an "Applying patches to N modules" message
        /// or, if still zero when the first module appears, from the number of real modules seen so
        /// far, which is then 1. CalculateDynamicProgress divides by it after clamping it to at
        /// least 1.
        /// </summary>
        private int _totalModules;
        /// <summary>
        /// Position of the module last reported, among real modules only, together with its
        /// sub-step (0 = starting, 1 = stopping, 2 = applying, 3 = starting service).
        /// UpdateModuleProgress writes both and passes them on to the progress calculation.
        /// </summary>
        private int _currentModuleIndex;
        private int _currentModuleSubStep;
        /// <summary>
        /// High-water mark of the computed percentage; CalculateDynamicProgress never lets
        /// OverallProgress fall below it.
        /// </summary>
        private double _lastCalculatedProgress;
        /// <summary>
        /// The stop and start counts come from "Stopping N service" and "Starting N service"
        /// messages and reset their done-counters. The done-counters go up by one for each "stopped
        /// successfully" or "started successfully" message.
        /// </summary>
        private int _serviceStopCount;
        private int _servicesStopped;
        private int _serviceStartCount;
        private int _servicesStarted;
        /// <summary>
        /// Set by MODULE_PATCH_FAILED and SERVICE_START_FAILED markers and cleared by
        /// ROLLBACK_COMPLETE. While it is set, the normal service stop and start branches of
        /// UpdateProgress are skipped.
        /// </summary>
        private bool _isInRollbackMode; // Track if we're in rollback mode to prevent overwriting progress
        
        // Page Title and Subtitle
        private string _pageTitle = "Installing Patches";
        private string _pageSubtitle = "Please wait while patches are being applied to your system. Do not close this application.";
        /// <summary>
        /// Rewritten as a whole-number percentage by CalculateDynamicProgress, but replaced with
        /// plain text such as "Rollback in progress" by the rollback branches.
        /// </summary>
        private string _progressPercentageText = "0% Complete";
        private string _currentPhase = "Initializing";
        
        /// <summary>
        /// The order of this list is part of the contract: UpdateProgress and StartPatchingAsync
        /// address entries by hard-coded index (0 validate, 1 stop, 2 backup, 3 apply, 4 start).
        /// Inserting or reordering entries shifts those meanings. Index 5 is never addressed by
        /// index and becomes Completed only through HandlePatchResult's success loop.
        /// </summary>
        public ObservableCollection<ProgressStep> Steps { get; } = new()
        {
            new ProgressStep { Name = "Validating patch", Status = ProgressStatus.Pending },
            new ProgressStep { Name = "Stopping services", Status = ProgressStatus.Pending },
            new ProgressStep { Name = "Creating backup", Status = ProgressStatus.Pending },
            new ProgressStep { Name = "Applying patch", Status = ProgressStatus.Pending },
            new ProgressStep { Name = "Starting services", Status = ProgressStatus.Pending },
            new ProgressStep { Name = "Verifying installation", Status = ProgressStatus.Pending }
        };

        /// <summary>
        /// Bounded by AddLogEntry to the newest 100 entries.
        /// </summary>
        public ObservableCollection<LogEntry> LogEntries { get; } = new();

        /// <summary>
        /// Both parameters are optional. The engine is resolved before the run starts because
        /// StartPatchingAsync runs synchronously up to its first await. Validation of the embedded
        /// data, and the first step and log updates, therefore happen inside this constructor.
        /// </summary>
        public ProgressViewModel(Microsoft.Extensions.Logging.ILogger? logger = null, ConfigurationViewModel? configurationViewModel = null)
        {
            _logger = logger;
            _configurationViewModel = configurationViewModel;
            _patchEngine = ServiceContainer.GetPatchEngine();
            
            // Start the actual patching process
            _ = StartPatchingAsync();
        }

        /// <summary>
        /// Percentage from 0 to 100, set by CalculateDynamicProgress during the run and forced to
        /// 100 by HandlePatchResult on success.
        /// </summary>
        public double OverallProgress
        {
            get => _overallProgress;
            set => this.RaiseAndSetIfChanged(ref _overallProgress, value);
        }

        public string CurrentOperation
        {
            get => _currentOperation;
            set => this.RaiseAndSetIfChanged(ref _currentOperation, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => this.RaiseAndSetIfChanged(ref _isCompleted, value);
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
        
        public string PageTitle
        {
            get => _pageTitle;
            set => this.RaiseAndSetIfChanged(ref _pageTitle, value);
        }
        
        public string PageSubtitle
        {
            get => _pageSubtitle;
            set => this.RaiseAndSetIfChanged(ref _pageSubtitle, value);
        }
        
        public string ProgressPercentageText
        {
            get => _progressPercentageText;
            set => this.RaiseAndSetIfChanged(ref _progressPercentageText, value);
        }
        
        public string CurrentPhase
        {
            get => _currentPhase;
            set => this.RaiseAndSetIfChanged(ref _currentPhase, value);
        }
        
        /// <summary>
        /// These two computed properties raise no notification of their own. Every place that sets
        /// IsCompleted raises both explicitly, and any new completion path must do the same or
        /// bindings will show stale values.
        /// </summary>
        public bool IsCompletedSuccessfully => IsCompleted && IsSuccessful;
        public bool IsCompletedWithFailure => IsCompleted && !IsSuccessful;
        
        /// <summary>
        /// Exposes the engine's result once HandlePatchResult has stored it; no change notification
        /// is raised for it, so readers should wait for IsCompleted.
        /// </summary>
        public PatchResult? PatchResult => _patchResult;

        /// <summary>
        /// Validates the patch data, marks step 0, builds the progress callback, picks the backup
        /// options and awaits the engine. Every exception from the try block becomes final UI
        /// state: cancellation takes the first catch, anything else the second. Because the
        /// constructor discards the returned task, this method is the only place those exceptions
        /// are observed.
        /// </summary>
        private async Task StartPatchingAsync()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            
            try
            {
                _logger?.LogInformation("Starting actual patch application process");
                
                // Update initial status
                UpdateStepStatus(0, ProgressStatus.InProgress);
                // Step 0 is marked InProgress just before validation, so a throw from
                // ValidatePatchDataAvailable leaves it as the in-progress step for
                // MarkCurrentStepAsFailed to turn red.
                CurrentOperation = "Loading patch data...";
                AddLogEntry("Loading patch data...", Microsoft.Extensions.Logging.LogLevel.Information);
                
                // Validate patch data is available before starting
                ValidatePatchDataAvailable();
                
                // Reached only when validation returned without throwing.
                UpdateStepStatus(0, ProgressStatus.Completed);
                AddLogEntry("Patch data loaded successfully", Microsoft.Extensions.Logging.LogLevel.Information);
                
                // Checked only after validation, so a missing engine surfaces as a general
                // failure, after step 0 has already been shown as completed.
                if (_patchEngine == null)
                {
                    throw new InvalidOperationException("PatchEngine is not available");
                }

                // Create progress callback to capture core activities with better mapping
                var progressCallback = new Progress<PatchProgress>(update =>
                {
                    // Pass ALL messages to UpdateProgress for accurate tracking; a module's report
                    // arrives in the "Name: message" form that UpdateProgress reads
                    UpdateProgress(update.ModuleName != null ? $"{update.ModuleName}: {update.Message}" : update.Message);
                    // The UI log gets the bare message without the module prefix, while
                    // UpdateProgress gets the prefixed form it parses.
                    AddLogEntry(update.Message, Microsoft.Extensions.Logging.LogLevel.Information);
                });
                
                // Get backup path from configuration if available
                string? backupPath = null;
                // With no configuration view model, a backup is still requested. The path is
                // forwarded only when a backup is wanted and the configured path is not blank or
                // whitespace; otherwise null goes to the engine.
                var createBackup = _configurationViewModel?.CreateBackup ?? true;
                if (createBackup && !string.IsNullOrWhiteSpace(_configurationViewModel?.BackupPath))
                {
                    backupPath = _configurationViewModel.BackupPath;
                }
                
                // Call the actual patch engine with progress
                var result = await _patchEngine.ApplyPatchStreamingAsync(createBackup, backupPath, progressCallback);
                
                // Handle the actual patch result
                HandlePatchResult(result);
            }
            catch (OperationCanceledException)
            {
                // Marks the first in-progress step as failed before the texts change, so the step
                // list shows where the run stopped.
                MarkCurrentStepAsFailed();
                CurrentOperation = "Operation cancelled";
                ResultMessage = "Patch operation was cancelled by user";
                PageTitle = "Installation Cancelled";
                PageSubtitle = "The patch installation was cancelled by the user.";
                AddLogEntry("Patch operation was cancelled by user", Microsoft.Extensions.Logging.LogLevel.Warning);
                // IsSuccessful is set before IsCompleted, so anything reacting to IsCompleted
                // already sees the final outcome.
                IsSuccessful = false;
                IsCompleted = true;
                // Raised by hand because both properties are computed from IsCompleted and
                // IsSuccessful.
                this.RaisePropertyChanged(nameof(IsCompletedSuccessfully));
                this.RaisePropertyChanged(nameof(IsCompletedWithFailure));
            }
            catch (Exception ex)
            {
                // Covers failures from validation, from a missing engine and from the engine call
                // itself; a failed PatchResult returned normally goes to HandlePatchResult
                // instead.
                MarkCurrentStepAsFailed();
                _logger?.LogError(ex, "Patch operation failed");
                
                // Write to file log immediately - this ensures file is created even if pre-log wasn't created
                LogToConsolidatedFile($"[ERR] Patch operation failed: {ex.Message}");
                // The full exception text, including the stack trace, goes only to the file log;
                // the UI shows the message alone.
                LogToConsolidatedFile($"[ERR] Full exception details: {ex}");
                
                CurrentOperation = "Operation failed";
                ResultMessage = $"Patch operation failed: {ex.Message}";
                PageTitle = "Installation Failed";
                PageSubtitle = $"An unexpected error occurred: {ex.Message}";
                AddLogEntry($"Patch operation failed: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                // Full exception details go to log file only, not UI
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Logs",
                    "PatchLogs");
                // The folder shown is the same one LogToConsolidatedFile writes into, so the user
                // is pointed at the file that received the lines above.
                AddLogEntry($"Detailed logs available at: {logDir}", Microsoft.Extensions.Logging.LogLevel.Information);
                IsSuccessful = false;
                IsCompleted = true;
                // Same manual notification as in the cancellation path, needed because IsCompleted
                // changed.
                this.RaisePropertyChanged(nameof(IsCompletedSuccessfully));
                this.RaisePropertyChanged(nameof(IsCompletedWithFailure));
            }
        }
        
        /// <summary>
        /// Appends a timestamped entry in local time and then trims from the front. For example,
        /// adding the 101st entry removes the oldest one, so the collection never holds more than
        /// 100 entries after a call returns.
        /// </summary>
        private void AddLogEntry(string message, Microsoft.Extensions.Logging.LogLevel level)
        {
            LogEntries.Add(new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Message = message
            });
            
            // Keep only the last 100 entries to prevent memory issues
            while (LogEntries.Count > 100)
            {
                // Removing index 0 drops the oldest entry, because entries are only ever added at
                // the end.
                LogEntries.RemoveAt(0);
            }
        }
        
        
        /// <summary>
        /// Forwards the request to the engine and also cancels the local token source. The UI
        /// reaches the cancelled state only if the engine's await ends with an
        /// OperationCanceledException; a result returned normally still goes through
        /// HandlePatchResult.
        /// </summary>
        public void Cancel()
        {
            _logger?.LogInformation("User requested patch cancellation");
            _patchEngine?.Cancel();
            _cancellationTokenSource?.Cancel();
        }
        
        /// <summary>
        /// Turns one progress string into state changes. The order of checks matters: exact markers
        /// come first, then the SERVICE_START_FAILED search, then any message with a colon as a
        /// module message, and only then the plain phase keywords. Because the callback prefixes
        /// reports that carry a module name, the StartsWith markers match only reports sent without
        /// one. Any message containing a colon never reaches the phase checks.
        /// </summary>
        private void UpdateProgress(string message)
        {
            // Check if this is a rollback completion message - allow it to update IsCompleted
            var isRollbackComplete = message.StartsWith("ROLLBACK_COMPLETE:", StringComparison.OrdinalIgnoreCase);
            
            // Prevent any updates after operation is completed (except rollback completion)
            if (IsCompleted && !isRollbackComplete)
            {
                // Once the run is complete, late reports would otherwise overwrite the final texts
                // and percentage.
                return;
            }
            
            // The raw message is shown first; the rollback branches below replace it with the text
            // after their marker.
            CurrentOperation = message;
            
            // Handle module-specific patch failure detection
            if (message.StartsWith("MODULE_PATCH_FAILED:", StringComparison.OrdinalIgnoreCase))
            {
                // Takes everything after the marker and trims it; for example
                // "MODULE_PATCH_FAILED: Core" gives the module name "Core".
                var moduleName = message.Substring("MODULE_PATCH_FAILED:".Length).Trim();
                // Exact, case-sensitive match. A module that never sent a "Name: step" message has
                // no entry, and only the page texts change.
                var moduleProgress = ModuleProgresses.FirstOrDefault(m => m.ModuleName == moduleName);
                
                if (moduleProgress != null)
                {
                    moduleProgress.MarkCurrentAsFailed();
                }
                
                // Don't mark as completed - wait for rollback to finish
                _isInRollbackMode = true;
                // IsCompleted is deliberately left false here, so the ROLLBACK_* messages that
                // follow are still processed.
                PageTitle = "Installation Failed - Rolling Back";
                PageSubtitle = $"Module '{moduleName}' patch failed. Rolling back changes...";
                _logger?.LogWarning("Module {Module} patch failed - waiting for rollback", moduleName);
                return; // Don't process further - wait for rollback to complete
            }
            
            // Rollback specific progress markers - these are in standard format for detection
            if (message.StartsWith("ROLLBACK_START:", StringComparison.OrdinalIgnoreCase))
            {
                // Starts the rollback display. The rollback pseudo-module is created here if
                // needed, so later ROLLBACK_STOP_SERVICES, ROLLBACK_RESTORE_FILES and
                // ROLLBACK_START_SERVICES messages find it.
                CurrentPhase = "Rolling back changes";
                ProgressPercentageText = "Rollback in progress";
                
                var rollbackMessage = message.Substring("ROLLBACK_START:".Length).Trim();
                CurrentOperation = rollbackMessage;
                
                // Find or create the rollback module pseudo-entry for UI display
                var rollbackModule = GetOrCreateRollbackModule();
                // The rollback module reuses the three module step types: StopService stands for
                // stopping services, ApplyPatch for restoring files and StartService for starting
                // services again.
                rollbackModule.UpdateStep(ModuleStepType.StopService, ProgressStatus.InProgress);
                rollbackModule.UpdateRollbackDetailedStatus("Stopping services...");
                _logger?.LogInformation("Rollback started");
                return;
            }
            
            // Handle explicit service stopping for rollback
            if (message.StartsWith("ROLLBACK_STOP_SERVICES:", StringComparison.OrdinalIgnoreCase))
            {
                var rollbackMessage = message.Substring("ROLLBACK_STOP_SERVICES:".Length).Trim();
                CurrentOperation = rollbackMessage;
                ProgressPercentageText = "Rollback in progress";
                
                // Only looks the rollback module up and never creates it, so without an earlier
                // ROLLBACK_START or ROLLBACK: message only the texts change.
                var rollbackModule = ModuleProgresses.FirstOrDefault(m => m.IsRollbackModule);
                if (rollbackModule != null)
                {
                    rollbackModule.UpdateRollbackDetailedStatus($"Stopping services: {rollbackMessage}");
                }
                _logger?.LogInformation("Rollback stopping services: {Message}", rollbackMessage);
                return;
            }
            
            // Handle explicit file restoration for rollback
            if (message.StartsWith("ROLLBACK_RESTORE_FILES:", StringComparison.OrdinalIgnoreCase))
            {
                var rollbackMessage = message.Substring("ROLLBACK_RESTORE_FILES:".Length).Trim();
                CurrentOperation = rollbackMessage;
                ProgressPercentageText = "Rollback in progress";
                
                var rollbackModule = ModuleProgresses.FirstOrDefault(m => m.IsRollbackModule);
                if (rollbackModule != null)
                {
                    // Reaching file restoration implies the stop stage has ended, so that step is
                    // closed before the restore step is opened.
                    rollbackModule.UpdateStep(ModuleStepType.StopService, ProgressStatus.Completed);
                    rollbackModule.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.InProgress);
                    rollbackModule.UpdateRollbackDetailedStatus($"Restoring files: {rollbackMessage}");
                }
                _logger?.LogInformation("Rollback restoring files: {Message}", rollbackMessage);
                return;
            }
            
            // Handle explicit service starting for rollback
            if (message.StartsWith("ROLLBACK_START_SERVICES:", StringComparison.OrdinalIgnoreCase))
            {
                var rollbackMessage = message.Substring("ROLLBACK_START_SERVICES:".Length).Trim();
                CurrentOperation = rollbackMessage;
                ProgressPercentageText = "Rollback in progress";
                
                var rollbackModule = ModuleProgresses.FirstOrDefault(m => m.IsRollbackModule);
                if (rollbackModule != null)
                {
                    // Same hand-over as above: restoring is closed when starting services begins.
                    rollbackModule.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.Completed);
                    rollbackModule.UpdateStep(ModuleStepType.StartService, ProgressStatus.InProgress);
                    rollbackModule.UpdateRollbackDetailedStatus($"Starting services: {rollbackMessage}");
                }
                _logger?.LogInformation("Rollback starting services: {Message}", rollbackMessage);
                return;
            }
            
            // Handle explicit rollback completion
            if (message.StartsWith("ROLLBACK_COMPLETE:", StringComparison.OrdinalIgnoreCase))
            {
                // The status is the trimmed text after the marker, for example "ROLLBACK_COMPLETE:
                // WARNING: Service A not running" gives "WARNING: Service A not running".
                var status = message.Substring("ROLLBACK_COMPLETE:".Length).Trim();
                var rollbackModule = ModuleProgresses.FirstOrDefault(m => m.IsRollbackModule);
                
                // Clear rollback mode flag
                _isInRollbackMode = false;
                
                // Only a status that begins with SUCCESS or WARNING, in any case, is treated as a
                // good outcome. Any other text, including an empty one, takes the failure branch.
                if (status.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase))
                {
                    CurrentOperation = "Rollback completed successfully";
                    ProgressPercentageText = "Rollback completed";
                    
                    if (rollbackModule != null)
                    {
                        rollbackModule.UpdateRollbackDetailedStatus("Rollback completed successfully");
                        rollbackModule.MarkAllCompleted();
                    }
                    _logger?.LogInformation("Rollback completed successfully");
                }
                else if (status.StartsWith("WARNING", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the seven letters of "WARNING" plus one following character, then
                    // trims colons and spaces. "WARNING: Service A not running" becomes "Service A
                    // not running", while a bare "WARNING" uses the default text.
                    var warningMessage = status.Length > 8 ? status.Substring(8).TrimStart(':', ' ') : 
                        "Files restored but some services need attention";
                    CurrentOperation = warningMessage;
                    ProgressPercentageText = "Rollback completed with warning";
                    
                    if (rollbackModule != null)
                    {
                        rollbackModule.UpdateRollbackDetailedStatus(warningMessage);
                        rollbackModule.SetWarningStatus(warningMessage);
                    }
                    _logger?.LogWarning("Rollback completed with warning: {Message}", warningMessage);
                }
                else
                {
                    // Failure branch: the rollback module's in-progress step is marked failed
                    // rather than completed.
                    CurrentOperation = "Rollback failed - files could not be restored";
                    ProgressPercentageText = "Rollback failed";
                    
                    if (rollbackModule != null)
                    {
                        rollbackModule.UpdateRollbackDetailedStatus("Rollback failed");
                        rollbackModule.MarkCurrentAsFailed();
                    }
                    _logger?.LogError("Rollback failed: {Status}", status);
                }
                // This branch changes only texts, the rollback flag and the rollback module;
                // IsCompleted and IsSuccessful come from HandlePatchResult or the catch blocks.
                return;
            }
            
            // Handle service start failure detection
            if (message.Contains("SERVICE_START_FAILED", StringComparison.OrdinalIgnoreCase))
            {
                // Splits on every colon and takes the second piece as the service name.
                // "SERVICE_START_FAILED: SvcA" gives "SvcA", and a message with no colon gives
                // "Unknown".
                var parts = message.Split(':');
                var serviceName = parts.Length > 1 ? parts[1].Trim() : "Unknown";
                
                // Update UI to show service start failure and prepare for rollback
                CurrentPhase = $"Service start failed: {serviceName}";
                // Index 4 is the "Starting services" entry of Steps.
                UpdateStepStatus(4, ProgressStatus.Failed); // "Starting services" step
                
                // Don't mark as completed - wait for rollback to start
                _isInRollbackMode = true; // Set flag to prevent service count overwrites
                PageTitle = "Installation Failed - Rolling Back";
                PageSubtitle = $"Service '{serviceName}' failed to start. Rolling back changes...";
                
                // Mark the service module as failed but don't complete the process yet
                var serviceModule = ModuleProgresses.FirstOrDefault(m => m.ModuleName == "Starting Services");
                if (serviceModule != null)
                {
                    serviceModule.UpdateStep(ModuleStepType.StartService, ProgressStatus.Failed);
                }
                
                _logger?.LogWarning("Service start failed: {ServiceName} - waiting for rollback to begin", serviceName);
                return;
            }
            
            // Handle rollback progress messages - show inline within the rollback module
            if (message.StartsWith("ROLLBACK:", StringComparison.OrdinalIgnoreCase))
            {
                // Generic rollback progress. Unlike the ROLLBACK_STOP_SERVICES,
                // ROLLBACK_RESTORE_FILES and ROLLBACK_START_SERVICES branches, it creates the
                // rollback module when missing, and it reads completion from the wording of the
                // text.
                CurrentPhase = "Rolling back changes";
                var rollbackMessage = message.Substring("ROLLBACK:".Length).Trim();
                CurrentOperation = rollbackMessage;
                ProgressPercentageText = "Rollback in progress";
                
                var installingModule = GetOrCreateRollbackModule();
                // Every ROLLBACK: message puts the restore step back into progress before the
                // completion phrases are checked.
                installingModule.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.InProgress);
                
                // Update the rollback detailed status for inline display
                installingModule.UpdateRollbackDetailedStatus(rollbackMessage);
                
                // Check for completion signals in rollback message
                if (rollbackMessage.Contains("completed successfully", StringComparison.OrdinalIgnoreCase))
                {
                    installingModule.MarkAllCompleted();
                    ProgressPercentageText = "Rollback completed";
                    _logger?.LogInformation("Rollback completed - module marked as complete");
                }
                else if (rollbackMessage.Contains("completed with issues", StringComparison.OrdinalIgnoreCase))
                {
                    installingModule.SetWarningStatus("Rollback completed with issues");
                    ProgressPercentageText = "Rollback completed with warning";
                    _logger?.LogWarning("Rollback completed with issues");
                }
                
                _logger?.LogInformation("Rollback progress: {Message}", rollbackMessage);
                return;
            }
            
            // Module messages in the format "ModuleName: StepInfo"
            if (message.Contains(":"))
            {
                // Splits only at the first colon, so further colons stay in the step text; for
                // example "Core: Failed: access denied" gives module "Core" and step "Failed:
                // access denied".
                var parts = message.Split(new[] { ':' }, 2);
                var moduleName = parts[0].Trim();
                var stepInfo = parts[1].Trim();
                
                // Skip service and marker messages that are not module names
                bool isServiceMessage = moduleName.Contains("Starting service", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.Contains("Stopping service", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.Equals("Service", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.Equals("WARNING", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.Equals("SERVICE_START_FAILED", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.StartsWith("ROLLBACK", StringComparison.OrdinalIgnoreCase) ||
                                       moduleName.Equals("MODULE_PATCH_FAILED", StringComparison.OrdinalIgnoreCase);
                
                // The filter catches the names of all three pseudo-modules and every marker word,
                // so they never become real modules. Filtered messages are still dropped here,
                // without reaching the phase checks below.
                if (!isServiceMessage)
                {
                    // Try to find existing module
                    var moduleProgress = ModuleProgresses.FirstOrDefault(m => m.ModuleName == moduleName);
                    
                    // If not found, create it
                    if (moduleProgress == null)
                    {
                        // New real modules are appended, which places them after a "Stopping
                        // Services" entry already at index 0 and before any pseudo-module appended
                        // later.
                        moduleProgress = new ModuleProgress(moduleName);
                        ModuleProgresses.Add(moduleProgress);
                        _logger?.LogInformation("Initialized progress tracking for module: {Module}", moduleName);
                        
                        // Update total count if it is not known yet
                        if (_totalModules == 0)
                        {
                            // Runs only while the total is unknown. Counting real modules at this
                            // moment gives 1, and a later "Applying patches to N modules" message
                            // replaces it with the real total.
                            _totalModules = ModuleProgresses.Count(m => !m.IsPseudoModule);
                        }
                    }
                    
                    // A module that was found by name goes straight to the step update without
                    // changing the total.
                    UpdateModuleProgress(moduleProgress, stepInfo);
                }
                return; // Don't process further as this is a module-specific message
            }
            
            // Progress messages without module info
            // Basic phase-only updates
            if (message.Contains("Initializing", StringComparison.OrdinalIgnoreCase))
            {
                // The phase checks below use Contains in this order and the first match wins, so a
                // message holding both "Validating" and "Detecting" counts as validating.
                CurrentPhase = "Initializing";
                // Puts step 0 back to Pending even after StartPatchingAsync marked it completed; a
                // later Validating or Detecting message moves it on again.
                UpdateStepStatus(0, ProgressStatus.Pending);
                CalculateDynamicProgress("initializing");
                return;
            }
            if (message.Contains("Extracting", StringComparison.OrdinalIgnoreCase))
            {
                // Extracting changes only the phase text and the 2% floor, not the step list.
                CurrentPhase = "Extracting patch data";
                CalculateDynamicProgress("extracting");
                return;
            }
            if (message.Contains("Validating", StringComparison.OrdinalIgnoreCase))
            {
                CurrentPhase = "Validating patch";
                // Step 0 is shown in progress again while the engine validates.
                UpdateStepStatus(0, ProgressStatus.InProgress);
                CalculateDynamicProgress("validating");
                return;
            }
            if (message.Contains("Detecting", StringComparison.OrdinalIgnoreCase))
            {
                CurrentPhase = "Detecting modules";
                // Detecting modules means validation has ended, so step 0 is closed and progress
                // reaches 5%.
                UpdateStepStatus(0, ProgressStatus.Completed);
                CalculateDynamicProgress("detecting");
                return;
            }
            
            // Service stopping logic - IMPORTANT: Create pseudo-module when stopping starts, not when services finish
            // Skip normal service stop detection if in rollback mode
            if (!_isInRollbackMode && 
                ((message.Contains("Stopping", StringComparison.OrdinalIgnoreCase) && 
                  message.Contains("service", StringComparison.OrdinalIgnoreCase) && 
                  message.Contains("before patching", StringComparison.OrdinalIgnoreCase)) ||
                 message.Contains("STOPPING ALL SERVICES", StringComparison.OrdinalIgnoreCase)))
            {
                // Extract service count if available
                var countMatch = System.Text.RegularExpressions.Regex.Match(message, @"Stopping\s+(\d+)\s+service", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Reads the count from text such as "Stopping 3 services before patching", which
                // gives 3. "STOPPING ALL SERVICES" without a number leaves the counters untouched
                // and creates no pseudo-module, but the phase still advances below.
                if (countMatch.Success && int.TryParse(countMatch.Groups[1].Value, out int count))
                {
                    _serviceStopCount = count;
                    // Resetting the done-counter on each counted message keeps stops from an
                    // earlier announcement out of the new total.
                    _servicesStopped = 0;
                    
                    // Find or create pseudo-module for total service counts (not all module progress)
                    var pseudoModule = ModuleProgresses.FirstOrDefault(m => m.ModuleName == "Stopping Services");
                    if (pseudoModule == null)
                    {
                        // The pseudo-module is flagged so that module totals, module indexes and
                        // progress shares ignore it.
                        pseudoModule = new ModuleProgress("Stopping Services");
                        pseudoModule.IsPseudoModule = true;
                        // Place it at the beginning of the list
                        ModuleProgresses.Insert(0, pseudoModule);
                        _logger?.LogInformation("Created pseudo-module for stopping {Count} services", count);
                    }
                    
                    // Mark as in progress when we detect stopping messages
                    pseudoModule.UpdateStep(ModuleStepType.StopService, ProgressStatus.InProgress);
                }
                
                // Step 0 is closed too, in case no Detecting message arrived.
                CurrentPhase = "Stopping services";
                UpdateStepStatus(0, ProgressStatus.Completed);
                UpdateStepStatus(1, ProgressStatus.InProgress);
                // The stop counter was just reset when a count was parsed, so this call yields 5%
                // at the start of the stop phase.
                CalculateDynamicProgress("stopping services");
                return;
            }
            // Handle individual service stopped messages and phase completion
            // CRITICAL: Don't update service count if we're in rollback mode - these are stale events from old operations
            if (message.Contains("stopped successfully", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Service stop phase completed", StringComparison.OrdinalIgnoreCase))
            {
                // Skip updates if we're already in rollback - these could be stale events
                if (_isInRollbackMode)
                {
                    // Stop messages that arrive during a rollback are logged and otherwise
                    // ignored.
                    _logger?.LogDebug("Skipping service stop count update - in rollback mode");
                    return;
                }
                
                // Update the pseudo-module progress
                var pseudoModule = ModuleProgresses.FirstOrDefault(m => m.ModuleName == "Stopping Services");
                
                // Handle service stop phase completion
                if (message.Contains("Service stop phase completed", StringComparison.OrdinalIgnoreCase))
                {
                    // Closes step 1 even when no pseudo-module exists, for example when the stop
                    // announcement carried no number.
                    UpdateStepStatus(1, ProgressStatus.Completed);
                    if (pseudoModule != null)
                    {
                        // Set final numbers and mark completed
                        pseudoModule.FilesProcessed = _servicesStopped;
                        pseudoModule.MarkAllCompleted();
                        _logger?.LogInformation("All {Count} services stopped successfully", _servicesStopped);
                    }
                    // Jumps to the end of the stop share, whatever the counter reached.
                    CalculateDynamicProgress("services stopped");
                }
                // Handle individual service stop
                else
                {
                    // Counts one stopped service. No progress is recalculated here, so the
                    // percentage only moves with the next phase message.
                    _servicesStopped++;
                    if (pseudoModule != null)
                    {
                        // Update the progress counters in real-time
                        pseudoModule.FilesProcessed = _servicesStopped;
                        _logger?.LogDebug("Service stopped: {Stopped}/{Total}", _servicesStopped, _serviceStopCount);
                    }
                    // Don't overwrite CurrentOperation here - let the core's progress messages show what's actually happening
                    // This prevents the stale event problem where new ops show old operations
                }
            }
            else if (message.Contains("Backup created", StringComparison.OrdinalIgnoreCase) || 
                     message.Contains("Backup completed", StringComparison.OrdinalIgnoreCase))
            {
                // Checked before the general backup branch below, so completion wording is not
                // mistaken for the start of the backup phase.
                UpdateStepStatus(2, ProgressStatus.Completed);
                CalculateDynamicProgress("backup complete");
            }
            // Phase detection for major phases
            else if (message.Contains("backup", StringComparison.OrdinalIgnoreCase) || message.Contains("Backup"))
            {
                // Any other message mentioning backup, in any case, lands here; a later branch
                // whose wording includes "backup" would never be reached.
                CurrentPhase = "Creating backup";
                // Starting the backup closes the stop phase, even if its completion message was
                // never seen.
                UpdateStepStatus(1, ProgressStatus.Completed);
                UpdateStepStatus(2, ProgressStatus.InProgress);
                CalculateDynamicProgress("backup");
            }
            // Apply patches phase - only the module count is taken here
            else if (message.Contains("Applying patches to", StringComparison.OrdinalIgnoreCase) && 
                     message.Contains("modules", StringComparison.OrdinalIgnoreCase))
            {
                // Entering module patching closes the backup step.
                CurrentPhase = "Applying patches";
                UpdateStepStatus(2, ProgressStatus.Completed);
                UpdateStepStatus(3, ProgressStatus.InProgress);
                
                // Try to extract module count but don't create modules
                var moduleMatch = System.Text.RegularExpressions.Regex.Match(message, @"(\d+)\s+modules?", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Reads the module total, for example "Applying patches to 4 modules" gives 4. It
                // replaces any total taken from an earlier module message and becomes the divisor
                // for module progress.
                if (moduleMatch.Success && int.TryParse(moduleMatch.Groups[1].Value, out int moduleCount))
                {
                    _totalModules = moduleCount;
                    _logger?.LogInformation("Total modules to patch: {Count}", _totalModules);
                }
                CalculateDynamicProgress("applying patches");
            }
            else if (message.Contains("All modules patched successfully", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("Module patching completed", StringComparison.OrdinalIgnoreCase))
            {
                // Closes step 3 and moves progress to the end of the patch share.
                UpdateStepStatus(3, ProgressStatus.Completed);
                CalculateDynamicProgress("patching complete");
            }
            // Service starting logic - IMPORTANT: Create pseudo-module when starting starts, not when services finish
            // Skip normal service start detection if in rollback mode
            else if (!_isInRollbackMode &&
                    ((message.Contains("Starting", StringComparison.OrdinalIgnoreCase) && 
                      message.Contains("service", StringComparison.OrdinalIgnoreCase) && 
                      message.Contains("after patching", StringComparison.OrdinalIgnoreCase)) ||
                     message.Contains("STARTING ALL SERVICES", StringComparison.OrdinalIgnoreCase)))
            {
                // Extract service count if available
                var countMatch = System.Text.RegularExpressions.Regex.Match(message, @"Starting\s+(\d+)\s+service", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Mirrors the stop branch: "Starting 2 services after patching" sets the start
                // total to 2 and resets the started counter.
                if (countMatch.Success && int.TryParse(countMatch.Groups[1].Value, out int count))
                {
                    _serviceStartCount = count;
                    _servicesStarted = 0;
                    
                    // Find or create pseudo-module for total service counts (not all module progress)
                    var pseudoModule = ModuleProgresses.FirstOrDefault(m => m.ModuleName == "Starting Services");
                    if (pseudoModule == null)
                    {
                        // The start pseudo-module is appended, so it appears after the real
                        // modules seen so far.
                        pseudoModule = new ModuleProgress("Starting Services");
                        pseudoModule.IsPseudoModule = true;
                        ModuleProgresses.Add(pseudoModule);
                        _logger?.LogInformation("Created pseudo-module for starting {Count} services", count);
                    }
                    
                    // Mark as in progress when we detect starting messages
                    pseudoModule.UpdateStep(ModuleStepType.StartService, ProgressStatus.InProgress);
                }
                
                CurrentPhase = "Starting services";
                // Closes the apply step and opens the start-services step.
                UpdateStepStatus(3, ProgressStatus.Completed);
                UpdateStepStatus(4, ProgressStatus.InProgress);
                CalculateDynamicProgress("starting services");
            }
            // Handle individual service started messages and phase completion
            // CRITICAL: Don't update service count if we're in rollback mode - these are stale events from old operations
            else if (message.Contains("started successfully", StringComparison.OrdinalIgnoreCase) ||
                     message.Contains("Service start phase completed", StringComparison.OrdinalIgnoreCase))
            {
                // Skip updates if we're already in rollback - these could be stale events
                if (_isInRollbackMode)
                {
                    // Start messages that arrive during a rollback are logged and otherwise
                    // ignored.
                    _logger?.LogDebug("Skipping service start count update - in rollback mode");
                    return;
                }
                
                // Update the pseudo-module progress
                var pseudoModule = ModuleProgresses.FirstOrDefault(m => m.ModuleName == "Starting Services");
                
                // Handle service start phase completion
                if (message.Contains("Service start phase completed", StringComparison.OrdinalIgnoreCase))
                {
                    // Closes step 4 even when no start pseudo-module was created.
                    UpdateStepStatus(4, ProgressStatus.Completed);
                    if (pseudoModule != null)
                    {
                        // Set final numbers and mark completed
                        pseudoModule.FilesProcessed = _servicesStarted;
                        pseudoModule.MarkAllCompleted();
                        _logger?.LogInformation("All {Count} services started successfully", _servicesStarted);
                    }
                    // Moves progress to the end of the start share.
                    CalculateDynamicProgress("services started");
                }
                // Handle individual service start
                else
                {
                    // Counts one started service without recalculating progress.
                    _servicesStarted++;
                    if (pseudoModule != null)
                    {
                        // Update the progress counters in real-time
                        pseudoModule.FilesProcessed = _servicesStarted;
                        _logger?.LogDebug("Service started: {Started}/{Total}", _servicesStarted, _serviceStartCount);
                    }
                    // Don't overwrite CurrentOperation here - let the core's progress messages show what's actually happening
                    // This prevents the stale event problem where new ops show old operations
                }
            }
            else if (message.Contains("Finalizing", StringComparison.OrdinalIgnoreCase))
            {
                // Only closes step 4; step 5 is left to HandlePatchResult.
                CurrentPhase = "Finalizing installation";
                UpdateStepStatus(4, ProgressStatus.Completed);
                CalculateDynamicProgress("finalizing");
            }
            else if (message.Contains("Updating", StringComparison.OrdinalIgnoreCase) && 
                     message.Contains("registry", StringComparison.OrdinalIgnoreCase))
            {
                // Registry updates sit 2.5 points past the start share, below the 4.5 points used
                // by finalizing.
                CurrentPhase = "Updating registry";
                CalculateDynamicProgress("updating registry");
            }
        }
        
        
        /// <summary>
        /// Maps the step text of one module message onto that module's three steps and feeds the
        /// module position and sub-step into the progress calculation. Checks run in order, so
        /// "Stopping" is tested before "Stopped" and "Starting…service" before "Started". Only the
        /// Stopping, Applying, Starting-service, completion and "Starting module"/"Preparing" texts
        /// move the percentage.
        /// </summary>
        private void UpdateModuleProgress(ModuleProgress moduleProgress, string stepInfo)
        {
            // The module passed in is always real, because the service-message filter in
            // UpdateProgress catches all three pseudo-module names. Its index among real modules
            // is therefore non-negative; for example, with real modules A, B and C, a message for
            // B gives index 1.
            var allRealModules = ModuleProgresses.Where(m => !m.IsPseudoModule).ToList();
            _currentModuleIndex = allRealModules.IndexOf(moduleProgress);
            
            if (stepInfo.Contains("Stopping", StringComparison.OrdinalIgnoreCase))
            {
                moduleProgress.UpdateStep(ModuleStepType.StopService, ProgressStatus.InProgress);
                // Sub-step 1 counts as half a module's share on top of the module's base. See
                // CalculateDynamicProgress.
                _currentModuleSubStep = 1;
                CalculateDynamicProgress("patching", _currentModuleIndex, _currentModuleSubStep);
            }
            else if (stepInfo.Contains("Stopped", StringComparison.OrdinalIgnoreCase))
            {
                // Marks the stop step as done without moving the percentage.
                moduleProgress.UpdateStep(ModuleStepType.StopService, ProgressStatus.Completed);
            }
            else if (stepInfo.Contains("Applying patch files", StringComparison.OrdinalIgnoreCase))
            {
                // If we haven't seen the "Stopped" message yet, mark stop service as completed now
                if (moduleProgress.GetStepStatus(ModuleStepType.StopService) == ProgressStatus.InProgress)
                {
                    // Closes the stop step when its own "Stopped" message did not arrive first.
                    moduleProgress.UpdateStep(ModuleStepType.StopService, ProgressStatus.Completed);
                }
                moduleProgress.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.InProgress);
                // Sub-step 2 gives the same half-module bonus as sub-step 1.
                _currentModuleSubStep = 2;
                CalculateDynamicProgress("patching", _currentModuleIndex, _currentModuleSubStep);
            }
            else if (stepInfo.Contains("Patch files applied successfully", StringComparison.OrdinalIgnoreCase))
            {
                // Marks the apply step as done without moving the percentage.
                moduleProgress.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.Completed);
            }
            else if (stepInfo.Contains("Starting", StringComparison.OrdinalIgnoreCase) && 
                     stepInfo.Contains("service", StringComparison.OrdinalIgnoreCase))
            {
                // If we haven't seen the "Patch files applied" message yet, mark apply patch as completed now
                if (moduleProgress.GetStepStatus(ModuleStepType.ApplyPatch) == ProgressStatus.InProgress)
                {
                    // Closes the apply step when its own completion message did not arrive first.
                    moduleProgress.UpdateStep(ModuleStepType.ApplyPatch, ProgressStatus.Completed);
                }
                moduleProgress.UpdateStep(ModuleStepType.StartService, ProgressStatus.InProgress);
                // Sub-step 3 gives the same half-module bonus again.
                _currentModuleSubStep = 3;
                CalculateDynamicProgress("patching", _currentModuleIndex, _currentModuleSubStep);
            }
            else if (stepInfo.Contains("Started successfully", StringComparison.OrdinalIgnoreCase) ||
                     (stepInfo.Contains("Started", StringComparison.OrdinalIgnoreCase) && 
                      stepInfo.Contains("service", StringComparison.OrdinalIgnoreCase)))
            {
                // A started service ends the module, so progress is computed as if the next module
                // had begun: index 1 of 4 becomes 2 of 4 with no bonus.
                moduleProgress.UpdateStep(ModuleStepType.StartService, ProgressStatus.Completed);
                _currentModuleSubStep = 0;
                CalculateDynamicProgress("patching", _currentModuleIndex + 1, 0);
            }
            else if (stepInfo.Contains("Module patch completed", StringComparison.OrdinalIgnoreCase))
            {
                // Marks every step of this module done and advances the position in the same way
                // as a started service.
                moduleProgress.MarkAllCompleted();
                _currentModuleSubStep = 0;
                CalculateDynamicProgress("patching", _currentModuleIndex + 1, 0);
            }
            else if (stepInfo.Contains("Failed", StringComparison.OrdinalIgnoreCase))
            {
                // Find which step is currently in progress and mark it as failed
                var currentStep = moduleProgress.Steps.FirstOrDefault(s => s.Status == ProgressStatus.InProgress);
                // Only the first in-progress step of the module is marked failed; if none is in
                // progress, nothing changes.
                if (currentStep != null)
                {
                    currentStep.Status = ProgressStatus.Failed;
                }
            }
            else if (stepInfo.Contains("Starting module", StringComparison.OrdinalIgnoreCase) ||
                     stepInfo.Contains("Preparing", StringComparison.OrdinalIgnoreCase))
            {
                // Resets to the module's base position without the half-module bonus.
                _currentModuleSubStep = 0;
                CalculateDynamicProgress("patching", _currentModuleIndex, _currentModuleSubStep);
            }
        }
        
        /// <summary>
        /// Indexes outside the Steps list are silently ignored.
        /// </summary>
        private void UpdateStepStatus(int stepIndex, ProgressStatus status)
        {
            if (stepIndex >= 0 && stepIndex < Steps.Count)
            {
                Steps[stepIndex].Status = status;
            }
        }
        
        /// <summary>
        /// Maps a phase name, and for patching a module position, onto 0–100. Service weight is
        /// min(25, 5 + 2 × total services), split 60/40 between stopping and starting, and modules
        /// get 80 minus that. With 3 stops and 3 starts this gives 17, so stop 10.2, start 6.8 and
        /// patch 63. The phase-based ceiling is 5 + 10 + 80 = 95 after starting, or 99.5 at
        /// finalizing, so only HandlePatchResult's success path reaches 100.
        /// </summary>
        private void CalculateDynamicProgress(string phase, int moduleIndex = 0, int moduleSubStep = 0)
        {
            // Calculate progress based on actual tracked progress
            double progress = 0;
            
            // Clamped to 1 so unknown counts never divide by zero; with no services at all the
            // weights still assume one stop and one start.
            int actualModuleCount = Math.Max(1, _totalModules);
            int actualServiceStopCount = Math.Max(1, _serviceStopCount);
            int actualServiceStartCount = Math.Max(1, _serviceStartCount);
            int totalServiceCount = actualServiceStopCount + actualServiceStartCount;
            
            // Calculate dynamic weights based on actual operations
            // Services: up to 25% total (scales with service count)
            double totalServiceWeight = Math.Min(25.0, 5.0 + (totalServiceCount * 2.0));
            double modulesWeight = 80.0 - totalServiceWeight; // Remaining for patching
            
            // Split service weight between stop and start
            double stopWeight = totalServiceWeight * 0.6; // 60% for stopping
            double startWeight = totalServiceWeight * 0.4; // 40% for starting
            double patchWeight = modulesWeight;
            
            _logger?.LogDebug("Dynamic weights: Stop={StopWeight:F1}%, Patch={PatchWeight:F1}%, Start={StartWeight:F1}% (Services={ServiceCount}, Modules={ModuleCount})",
                stopWeight, patchWeight, startWeight, totalServiceCount, actualModuleCount);
            
            // Phase names are compared in lower case, so callers may pass any casing.
            switch (phase.ToLowerInvariant())
            {
                case "initializing":
                case "extracting":
                    progress = 2;
                    break;
                case "validating":
                case "detecting":
                    progress = 5;
                    break;
                case "stopping services":
                case "stopping service":
                    // Stopping services: 5% to 5% + stopWeight
                    // If no services, progress stays at 5%
                    var serviceStopProgress = Math.Min(1.0, (double)_servicesStopped / (double)actualServiceStopCount);
                    // The fraction of counted stops, capped at 1; with 1 of 3 stopped and a stop
                    // share of 10.2 this gives 5 + 3.4 = 8.4.
                    progress = 5 + (stopWeight * serviceStopProgress);
                    break;
                case "services stopped":
                    progress = 5 + stopWeight; // After stopping completes
                    break;
                case "backup":
                case "creating backup":
                    progress = 5 + stopWeight + 5; // After stopping + backup
                    break;
                case "backup complete":
                    progress = 5 + stopWeight + 10; // 15% + stop weight
                    break;
                case "applying patches":
                case "patching":
                    // Patching: 5 + stopWeight + 10 + patchWeight
                    // If no modules, progress at start of patching phase
                    double baseProgress = 5 + stopWeight + 10;
                    // Module index 0 gets only the base, so the first module's progress shows up
                    // only through the sub-step bonus.
                    if (moduleIndex > 0)
                    {
                        // Calculate progress through modules
                        double moduleProgress = (double)moduleIndex / (double)actualModuleCount;
                        // Example with 4 modules and weights 10.2/63: base is 25.2, and index 1
                        // adds 1/4 × 63 = 15.75, giving 40.95.
                        progress = baseProgress + (moduleProgress * patchWeight);
                    }
                    else
                    {
                        // No module updates yet, show base progress
                        progress = baseProgress;
                    }
                    
                    // Add substep progress within current module (if applicable)
                    if (moduleIndex < actualModuleCount && moduleSubStep > 0)
                    {
                        // Any sub-step from 1 to 3 adds half of one module's share, 15.75 / 2 =
                        // 7.875 in the example, so index 1 at sub-step 2 reaches 48.825.
                        double perModuleWeight = patchWeight / actualModuleCount;
                        double subStepProgress = 0.5; // Assume we're halfway through current module step
                        progress += perModuleWeight * subStepProgress;
                    }
                    break;
                case "patching complete":
                    progress = 5 + stopWeight + 10 + patchWeight;
                    break;
                case "starting services":
                case "starting service":
                    // Starting services: same as stopping, proportional to actual count
                    // If no services, progress stays at current level
                    var serviceStartProgress = Math.Min(1.0, (double)_servicesStarted / (double)actualServiceStartCount);
                    // Same proportional rule as stopping, placed after the patch share.
                    progress = 5 + stopWeight + 10 + patchWeight + (startWeight * serviceStartProgress);
                    break;
                case "services started":
                    progress = 5 + stopWeight + 10 + patchWeight + startWeight;
                    break;
                case "updating registry":
                    progress = 5 + stopWeight + 10 + patchWeight + startWeight + 2.5;
                    break;
                case "finalizing":
                    progress = 5 + stopWeight + 10 + patchWeight + startWeight + 4.5;
                    break;
                case "complete":
                    progress = 100;
                    break;
                default:
                    // Unknown phase names keep the last value instead of resetting to zero.
                    progress = _lastCalculatedProgress; // Keep previous progress
                    break;
            }
            
            // Ensure progress doesn't go backwards (prevents bugs)
            progress = Math.Max(_lastCalculatedProgress, progress);
            
            // Ensure progress doesn't exceed 100%
            progress = Math.Min(100, progress);
            
            // Storing the clamped value makes it the floor for the next call.
            _lastCalculatedProgress = progress;
            OverallProgress = progress;
            // Rounds to a whole number for display, so 48.825 reads "49% Complete".
            ProgressPercentageText = $"{OverallProgress:F0}% Complete";
            
            _logger?.LogDebug("Progress updated: Phase={Phase}, Module={ModuleIndex}/{TotalModules}, SubStep={SubStep}, " +
                "ServicesStopped={ServicesStopped}/{ServiceStopCount}, ServicesStarted={ServicesStarted}/{ServiceStartCount}, Progress={Progress:F1}%",
                phase, moduleIndex, actualModuleCount, moduleSubStep,
                _servicesStopped, _serviceStopCount, _servicesStarted, _serviceStartCount, progress);
        }
        
        /// <summary>
        /// Marks only the first in-progress entry of Steps as failed; when no step is in progress,
        /// nothing is marked.
        /// </summary>
        private void MarkCurrentStepAsFailed()
        {
            var currentStep = Steps.FirstOrDefault(s => s.Status == ProgressStatus.InProgress);
            if (currentStep != null)
            {
                currentStep.Status = ProgressStatus.Failed;
            }
        }

        /// <summary>
        /// Returns the single rollback pseudo-module, creating and appending it on first use. Both
        /// flags are set so it is excluded from module counts and can be found by IsRollbackModule
        /// rather than by name.
        /// </summary>
        private ModuleProgress GetOrCreateRollbackModule()
        {
            var rollbackModule = ModuleProgresses.FirstOrDefault(m => m.IsRollbackModule);
            if (rollbackModule == null)
            {
                rollbackModule = new ModuleProgress("Rollback");
                rollbackModule.IsPseudoModule = true;
                rollbackModule.IsRollbackModule = true;
                ModuleProgresses.Add(rollbackModule);
                _logger?.LogInformation("Created Rollback pseudo-module");
            }
            
            return rollbackModule;
        }
        
        /// <summary>
        /// Opens the embedded patch data only to prove it exists and then disposes the stream. When
        /// it is missing, it writes diagnostics about the running executable to the file log and
        /// throws. The outer catch rethrows every failure, its own included, as an
        /// InvalidOperationException whose message ends with the log file path, which
        /// StartPatchingAsync then shows to the user.
        /// </summary>
        private void ValidatePatchDataAvailable()
        {
            try
            {
                // Try to open embedded patch data stream
                using (var patchDataStream = EmbeddedDataLoader.OpenPatchDataStream(_logger))
                {
                    if (patchDataStream == null)
                    {
                        // Falls back to a placeholder path when the process path is unavailable,
                        // in which case the size reported is 0.
                        var processPath = Environment.ProcessPath ?? "unknown";
                        var fileSize = System.IO.File.Exists(processPath) ? new System.IO.FileInfo(processPath).Length : 0;
                        
                        var errorMessage = $"Patch data not found in executable '{processPath}' (size: {fileSize:N0} bytes). " +
                            $"This executable may not contain embedded patch data or the data may be corrupted. " +
                            $"Please ensure you are running the correct patch file.";
                        
                        // Log to consolidated file immediately (not just pre-log)
                        LogToConsolidatedFile($"[ERR] {errorMessage}");
                        LogToConsolidatedFile($"[ERR] Executable details - Path: {processPath}, Size: {fileSize:N0} bytes");
                        
                        // Try to provide more context about the file
                        if (System.IO.File.Exists(processPath))
                        {
                            var fileInfo = new System.IO.FileInfo(processPath);
                            LogToConsolidatedFile($"[ERR] File metadata - Created: {fileInfo.CreationTime}, Modified: {fileInfo.LastWriteTime}");
                            
                            // Try to examine the end of the file for debugging
                            try
                            {
                                using (var fs = System.IO.File.OpenRead(processPath))
                                {
                                    // The tail is dumped only for files longer than 50 bytes, once
                                    // as hex and once as UTF-8 text with NUL characters written as
                                    // "\0" so they stay visible in the log.
                                    if (fs.Length > 50)
                                    {
                                        fs.Seek(-50, System.IO.SeekOrigin.End);
                                        var lastBytes = new byte[50];
                                        fs.Read(lastBytes, 0, 50);
                                        LogToConsolidatedFile($"[DBG] Last 50 bytes (hex): {Convert.ToHexString(lastBytes)}");
                                        LogToConsolidatedFile($"[DBG] Last 50 bytes (text): {System.Text.Encoding.UTF8.GetString(lastBytes).Replace("\0", "\\0")}");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A read failure here is only logged, so the "not found" exception
                                // below is still thrown.
                                LogToConsolidatedFile($"[ERR] Failed to read file for debugging: {ex.Message}");
                            }
                        }
                        
                        // This exception is also caught by the outer catch below, so its message
                        // is written to the file log a second time and then wrapped.
                        throw new InvalidOperationException(errorMessage);
                    }
                    
                    // Reached only when the stream opened; its length is logged to both the logger
                    // and the file log.
                    _logger?.LogInformation("Successfully located {Size} bytes of patch data", patchDataStream.Length);
                    LogToConsolidatedFile($"[INF] Successfully located {patchDataStream.Length:N0} bytes of patch data");
                }
            }
            catch (Exception ex)
            {
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Logs",
                    "PatchLogs");
                // Builds the same per-day file name as LogToConsolidatedFile, so the path shown to
                // the user names the file that received these lines.
                var logFileName = $"patch-client-{DateTime.Now:yyyyMMdd}.log";
                var logFilePath = System.IO.Path.Combine(logDir, logFileName);
                
                _logger?.LogError(ex, "Failed to load patch data. Check log file for details: {LogPath}", logFilePath);
                
                // Write to file log immediately - this ensures file is created even if pre-log wasn't created
                LogToConsolidatedFile($"[ERR] Failed to load patch data: {ex.Message}");
                LogToConsolidatedFile($"[ERR] Full exception details: {ex}");
                LogToConsolidatedFile($"[INF] Detailed logs available at: {logFilePath}");
                
                // The original exception is kept as the inner exception while the path is appended
                // to the message text.
                var detailedException = new InvalidOperationException(
                    $"{ex.Message} Detailed logs available at: {logFilePath}", ex);
                
                throw detailedException;
            }
        }
        
        /// <summary>
        /// Logs a message to the consolidated file log immediately (ensures file is created even if other logging fails).
        /// </summary>
        private static void LogToConsolidatedFile(string message)
        {
            // Appends one line to a per-day file and never throws: any failure, such as missing
            // rights to the folder, is swallowed so logging cannot end the run.
            try
            {
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Logs",
                    "PatchLogs");
                
                // Creates the folder tree when it is missing and does nothing when it already
                // exists.
                System.IO.Directory.CreateDirectory(logDir);
                
                var dateStr = DateTime.Now.ToString("yyyyMMdd");
                var logFilePath = System.IO.Path.Combine(logDir, $"patch-client-{dateStr}.log");
                
                // Each line starts with a millisecond timestamp in local time; callers put their
                // own level tag such as "[ERR]" at the start of the message.
                var logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
                // Opens, appends and closes the file on every call, creating it when needed.
                System.IO.File.AppendAllText(logFilePath, logLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                // If file logging fails, at least we tried - don't throw
            }
        }
        
        /// <summary>
        /// Turns the engine's result into final state. On success it forces every step and every
        /// module, pseudo-modules included, to completed, sets 100% and logs per-module file and
        /// directory counts. On failure it marks the current step and the failed modules by name
        /// and logs every error. Both paths end by setting IsCompleted, which from then on stops
        /// UpdateProgress from changing anything but rollback texts.
        /// </summary>
        private void HandlePatchResult(PatchResult result)
        {
            _patchResult = result; // Store the patch result
            // IsSuccessful is set before IsCompleted so that bindings reacting to completion see
            // the outcome.
            IsSuccessful = result.IsSuccess;
            ResultMessage = result.Message;
            
            // Log the result
            _logger?.LogInformation("Patch application completed - Success: {Success}, Duration: {Duration}", 
                result.IsSuccess, result.Duration);
            
            if (result.IsSuccess)
            {
                // Mark all steps as completed
                for (int i = 0; i < Steps.Count; i++)
                {
                    // Includes "Verifying installation", which no progress message ever completes.
                    if (Steps[i].Status != ProgressStatus.Completed)
                    {
                        Steps[i].Status = ProgressStatus.Completed;
                    }
                }
                
                // Mark all modules as completed
                foreach (var moduleProgress in ModuleProgresses)
                {
                    // Pseudo-modules are marked completed as well, so service and rollback rows
                    // also show as done.
                    moduleProgress.MarkAllCompleted();
                }
                
                // Update progress tracking state
                CurrentPhase = "All patches have been successfully applied";
                OverallProgress = 100;
                ProgressPercentageText = "100% Complete";
                // Raising the high-water mark to 100 keeps any later calculation from showing
                // less.
                _lastCalculatedProgress = 100;
                
                CurrentOperation = "Installation complete";
                
                // Update page header for success
                PageTitle = "Installation Complete";
                PageSubtitle = "All patches have been successfully applied. Click Next to continue.";
                
                AddLogEntry("All modules updated successfully", Microsoft.Extensions.Logging.LogLevel.Information);
                
                // Log details from module results
                foreach (var moduleResult in result.ModuleResults)
                {
                    // Calculate actual files and directories processed
                    var totalFilesProcessed = moduleResult.FilesAdded + moduleResult.FilesModified + moduleResult.FilesDeleted;
                    var totalDirectoriesProcessed = moduleResult.DirectoriesAdded + moduleResult.DirectoriesModified + moduleResult.DirectoriesDeleted;
                    
                    AddLogEntry($"Module {moduleResult.ModuleName}: Files ({moduleResult.FilesAdded} added, {moduleResult.FilesModified} modified, {moduleResult.FilesDeleted} deleted), Directories ({moduleResult.DirectoriesAdded} added, {moduleResult.DirectoriesModified} modified, {moduleResult.DirectoriesDeleted} deleted)", 
                        Microsoft.Extensions.Logging.LogLevel.Information);
                    
                    // Update module progress with actual counts
                    var moduleProgress = ModuleProgresses.FirstOrDefault(m => m.ModuleName == moduleResult.ModuleName);
                    // Results for modules that never sent a progress message have no entry to
                    // update and are only logged.
                    if (moduleProgress != null)
                    {
                        moduleProgress.FilesProcessed = totalFilesProcessed;
                        moduleProgress.DirectoriesProcessed = totalDirectoriesProcessed;
                        moduleProgress.MarkAllCompleted();
                    }
                }
                
                if (result.BackupInfo != null)
                {
                    AddLogEntry($"Backup created at: {result.BackupInfo.BackupLocation}", 
                        Microsoft.Extensions.Logging.LogLevel.Information);
                }
            }
            else
            {
                // Mark current step as failed
                MarkCurrentStepAsFailed();
                
                // Mark failed modules
                foreach (var moduleResult in result.ModuleResults.Where(m => !m.IsSuccess))
                {
                    // Only modules with a matching name and a failed result are marked, each at
                    // its first in-progress step.
                    var moduleProgress = ModuleProgresses.FirstOrDefault(m => m.ModuleName == moduleResult.ModuleName);
                    if (moduleProgress != null)
                    {
                        moduleProgress.MarkCurrentAsFailed();
                    }
                }
                
                CurrentOperation = "Patch failed";
                
                // Update page header for failure
                PageTitle = "Installation Failed";
                // Falls back to a generic subtitle when the result carries no message.
                PageSubtitle = result.Message ?? "The patch installation failed. Please check the logs for details.";
                CurrentPhase = "Failed";
                
                AddLogEntry($"Patch failed: {result.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                
                foreach (var error in result.Errors)
                {
                    // Engine-level errors come first, followed by each failed module and its own
                    // errors.
                    AddLogEntry($"Error {error.ErrorCode}: {error.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                    _logger?.LogError("Patch error {ErrorCode}: {Message}", error.ErrorCode, error.Message);
                }
                
                foreach (var moduleResult in result.ModuleResults.Where(m => !m.IsSuccess))
                {
                    AddLogEntry($"Module {moduleResult.ModuleName} failed: {moduleResult.StatusMessage}", 
                        Microsoft.Extensions.Logging.LogLevel.Error);
                    
                    foreach (var error in moduleResult.Errors)
                    {
                        // Module errors are indented under their module's line in the UI log.
                        AddLogEntry($"  - {error}", Microsoft.Extensions.Logging.LogLevel.Error);
                    }
                }
            }
            
            // Set last so every text and step above is final before completion is signalled.
            IsCompleted = true;
            this.RaisePropertyChanged(nameof(IsCompletedSuccessfully));
            this.RaisePropertyChanged(nameof(IsCompletedWithFailure));
        }
    }
}
