/*
 * Runs a five-page wizard (welcome, detection, configuration, progress, completion) by swapping
 * the page view model held in CurrentView as a step index moves forward or back. The Back and Next
 * commands are enabled from CanGoBack and CanGoNext, which UpdateNavigationState recomputes from
 * the step index, the processing flag and a readiness property of whichever page is current. On
 * each page change the previous page subscription is disposed and a new one watches that page's
 * readiness property, so the buttons follow the user's input. The patch configuration is loaded
 * once in the constructor, from embedded data or else a JSON file, and is handed to the detection
 * page. The configuration page is kept across visits, and its settings feed the progress and
 * completion pages.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Client.Core;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// Main window view model that manages the overall state and navigation
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Optional; every use goes through ?. so a null logger only means no log output.
        /// </summary>
        private readonly ILogger<MainWindowViewModel>? _logger;
        private ViewModelBase _currentView;
        private string _title = "GarriZo Manager";
        private bool _canGoBack;
        private bool _canGoNext;
        private string _statusMessage = "";
        private double _progress;
        private bool _isProcessing;
        /// <summary>
        /// Default shown until LoadPatchConfiguration replaces it with a version from the loaded
        /// configuration; it is also the value restored when loading fails.
        /// </summary>
        private string _applicationVersion = "1.0.0";
        private string _nextButtonText = "Next";
        private bool _showNavigationButtons = true;
        /// <summary>
        /// Holds the single live subscription to the current page; it is disposed and replaced on
        /// every page change so an old page can no longer change the navigation buttons.
        /// </summary>
        private IDisposable? _currentViewSubscription;
        /// <summary>
        /// Null when neither embedded data nor any searched file yields a configuration; it is
        /// still passed as is to the detection page.
        /// </summary>
        private PatchConfiguration? _patchConfiguration;
        /// <summary>
        /// Created on the first visit to the configuration step and reused afterwards, so returning
        /// to that step shows the earlier settings; the progress and completion steps read it.
        /// </summary>
        private ConfigurationViewModel? _configurationViewModel;
        /// <summary>
        /// Set when a progress page reports completion and kept after that page is replaced, so the
        /// completion step can still read its outcome.
        /// </summary>
        private ProgressViewModel? _completedProgressViewModel;
        
        // Navigation steps
        public ObservableCollection<NavigationStep> NavigationSteps { get; } = new()
        {
            new NavigationStep { Name = "Welcome", Description = "Introduction and license", IsCompleted = false, IsCurrent = true },
            new NavigationStep { Name = "Detection", Description = "Detect compatible modules", IsCompleted = false, IsCurrent = false },
            new NavigationStep { Name = "Configuration", Description = "Configure patch settings", IsCompleted = false, IsCurrent = false },
            new NavigationStep { Name = "Progress", Description = "Apply patches and updates", IsCompleted = false, IsCurrent = false },
            new NavigationStep { Name = "Complete", Description = "Installation completed", IsCompleted = false, IsCurrent = false }
        };
        
        /// <summary>
        /// Index into NavigationSteps, from 0 to Count - 1; GoBack and GoNext move it by one and
        /// NavigateToStep picks the page from it, so the order of NavigationSteps must match the
        /// indices in that switch.
        /// </summary>
        private int _currentStepIndex = 0;

        public MainWindowViewModel(ILogger<MainWindowViewModel>? logger = null)
        {
            _logger = logger;
            
            // Load patch configuration
            LoadPatchConfiguration();
            
            _currentView = new WelcomeViewModel();
            
            // Subscribe to initial view changes
            SubscribeToCurrentView(_currentView);
            
            // Initialize commands
            GoBackCommand = ReactiveCommand.Create(GoBack, this.WhenAnyValue(x => x.CanGoBack));
            // A command built with a canExecute observable is disabled while that observable is
            // false, so these buttons follow CanGoBack and CanGoNext without further code.
            GoNextCommand = ReactiveCommand.Create(GoNext, this.WhenAnyValue(x => x.CanGoNext));
            // Cancel is enabled only while a patch run is marked as processing.
            CancelCommand = ReactiveCommand.Create(Cancel, this.WhenAnyValue(x => x.IsProcessing));
            // Close has no condition and stays enabled on every page.
            CloseCommand = ReactiveCommand.Create(Close);
            
            // Subscribe to property changes to update navigation state
            this.WhenAnyValue(x => x.CurrentView)
                .Subscribe(view => 
                {
                    // WhenAnyValue emits the current value as soon as it is subscribed, so this
                    // runs once right away for the welcome page; SubscribeToCurrentView disposes
                    // the subscription made above, leaving only one active.
                    SubscribeToCurrentView(view);
                    UpdateNavigationState();
                });
            
            // Initialize navigation state
            UpdateNavigationState();
        }

        #region Properties

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        /// <summary>
        /// Setting a different page triggers the constructor's subscription, which rewires the page
        /// watcher and recomputes navigation state; assigning the same instance raises nothing.
        /// </summary>
        public ViewModelBase CurrentView
        {
            get => _currentView;
            set => this.RaiseAndSetIfChanged(ref _currentView, value);
        }

        public bool CanGoBack
        {
            get => _canGoBack;
            set => this.RaiseAndSetIfChanged(ref _canGoBack, value);
        }

        public bool CanGoNext
        {
            get => _canGoNext;
            set => this.RaiseAndSetIfChanged(ref _canGoNext, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }

        public double Progress
        {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        /// <summary>
        /// While true, Back and Next are blocked on the welcome, detection and configuration pages,
        /// and Cancel is enabled.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set => this.RaiseAndSetIfChanged(ref _isProcessing, value);
        }

        public string ApplicationVersion
        {
            get => _applicationVersion;
            set => this.RaiseAndSetIfChanged(ref _applicationVersion, value);
        }

        public string NextButtonText
        {
            get => _nextButtonText;
            set => this.RaiseAndSetIfChanged(ref _nextButtonText, value);
        }

        public bool ShowNavigationButtons
        {
            get => _showNavigationButtons;
            set => this.RaiseAndSetIfChanged(ref _showNavigationButtons, value);
        }

        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> GoBackCommand { get; }
        public ReactiveCommand<Unit, Unit> GoNextCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        #endregion

        #region Navigation Methods

        /// <summary>
        /// Moves back one step without clearing IsCompleted on later steps; every page except
        /// configuration is rebuilt on arrival, so its state from the earlier visit is not carried
        /// over.
        /// </summary>
        private void GoBack()
        {
            if (_currentStepIndex > 0)
            {
                _currentStepIndex--;
                NavigateToStep(_currentStepIndex);
            }
        }

        private void GoNext()
        {
            // Stops at the last index, so on the completion step a call does nothing.
            if (_currentStepIndex < NavigationSteps.Count - 1)
            {
                // Mark current step as completed
                NavigationSteps[_currentStepIndex].IsCompleted = true;
                NavigationSteps[_currentStepIndex].IsCurrent = false;
                
                _currentStepIndex++;
                NavigateToStep(_currentStepIndex);
            }
        }

        /// <summary>
        /// Only the configuration page is reused; every other step gets a new view model on each
        /// visit. Index 3 can only be reached from index 2 because GoNext advances by one, so the
        /// cached configuration page exists when the progress page is built. An index outside 0 to
        /// 4 falls back to the welcome page.
        /// </summary>
        private void NavigateToStep(int stepIndex)
        {
            // Update step indicators
            for (int i = 0; i < NavigationSteps.Count; i++)
            {
                // Exactly one step is marked current; IsCompleted flags are left as they are.
                NavigationSteps[i].IsCurrent = (i == stepIndex);
            }
            
            // Navigate to appropriate view
            ViewModelBase newView = stepIndex switch
            {
                0 => new WelcomeViewModel(),
                1 => new ModuleDetectionViewModel(_logger, _patchConfiguration),
                2 => _configurationViewModel ??= new ConfigurationViewModel(),
                3 => new ProgressViewModel(_logger, _configurationViewModel),
                4 => CreateCompletionViewModel(),
                _ => new WelcomeViewModel()
            };
            
            // This will trigger the CurrentView setter, which will subscribe to the new view
            CurrentView = newView;
            
            // Update navigation state for the new view
            UpdateNavigationState();
        }

        /// <summary>
        /// Creates a CompletionViewModel with the result from the progress step.
        /// </summary>
        private CompletionViewModel CreateCompletionViewModel()
        {
            // Without a completed progress page this view model is returned with no result set.
            var completionViewModel = new CompletionViewModel();
            
            // Get the patch result from the completed progress view model
            if (_completedProgressViewModel?.PatchResult != null)
            {
                // A real result from the progress page is used as is.
                completionViewModel.SetResult(_completedProgressViewModel.PatchResult);
            }
            else if (_completedProgressViewModel != null)
            {
                // Create a mock result if no actual result is available
                var mockResult = new PatchResult
                {
                    IsSuccess = _completedProgressViewModel.IsSuccessful,
                    Message = _completedProgressViewModel.ResultMessage,
                    StartTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(2)),
                    EndTime = DateTime.Now,
                    ModuleResults = new System.Collections.Generic.List<ModulePatchResult>(),
                    Errors = new System.Collections.Generic.List<PatchError>()
                };

                // Add backup info if backup was created: the Progress page saw its "Creating
                // backup" step (index 2) complete, not only a backup asked for in Configuration
                if (_completedProgressViewModel.Steps[2].Status == ProgressStatus.Completed &&
                    _configurationViewModel?.CreateBackup == true && !string.IsNullOrWhiteSpace(_configurationViewModel.BackupPath))
                {
                    // The backup entry gets a new random PatchId, is marked verified, and points
                    // at the path entered on the configuration page.
                    mockResult.BackupInfo = new BackupInfo
                    {
                        PatchId = Guid.NewGuid(),
                        BackupLocation = _configurationViewModel.BackupPath,
                        Timestamp = DateTime.Now,
                        IsVerified = true
                    };
                }

                // The built result takes success and message from the progress page, starts two
                // minutes before now however long the run took, and carries empty module and error
                // lists.
                completionViewModel.SetResult(mockResult);
            }
            
            return completionViewModel;
        }

        /// <summary>
        /// Applies the base rule first (Back not on the first step, Next not on the last, neither
        /// while processing) and then lets the current page override it. Example: on the welcome
        /// page at index 0 with the license not accepted, CanGoBack is false from the index and
        /// CanGoNext ends false from IsLicenseAccepted even though the base rule allowed it.
        /// </summary>
        private void UpdateNavigationState()
        {
            CanGoBack = _currentStepIndex > 0 && !IsProcessing;
            CanGoNext = _currentStepIndex < NavigationSteps.Count - 1 && !IsProcessing;
            ShowNavigationButtons = true; // Always show buttons
            
            // Update next button text based on current step
            if (CurrentView is ConfigurationViewModel configVM)
            {
                NextButtonText = "Apply Patch";
                // The configuration page also relabels Next and gates it on IsValidConfiguration.
                CanGoNext = configVM.IsValidConfiguration && _currentStepIndex < NavigationSteps.Count - 1 && !IsProcessing;
            }
            else
            {
                NextButtonText = "Next";
            }
            
            // Disable next button if current step is not valid
            if (CurrentView is WelcomeViewModel welcomeVM)
            {
                CanGoNext = welcomeVM.IsLicenseAccepted && _currentStepIndex < NavigationSteps.Count - 1 && !IsProcessing;
            }
            else if (CurrentView is ModuleDetectionViewModel detectionVM)
            {
                CanGoNext = detectionVM.HasCompatibleModules && _currentStepIndex < NavigationSteps.Count - 1 && !IsProcessing;
            }
            else if (CurrentView is ProgressViewModel progressVM)
            {
                CanGoBack = false; // Can't go back during patching
                NextButtonText = "Next";
                // Unlike the other pages this ignores IsProcessing, so only the page's own
                // completion matters.
                CanGoNext = progressVM.IsCompleted && _currentStepIndex < NavigationSteps.Count - 1;
            }
            else if (CurrentView is CompletionViewModel)
            {
                CanGoBack = false; // Can't go back from completion
                CanGoNext = false; // End of process
                // Only the label changes; Next stays disabled on this page.
                NextButtonText = "Close";
                ShowNavigationButtons = true;
            }
        }

        /// <summary>
        /// Watches one readiness property per page type; for any other page type nothing is watched
        /// after the old subscription is disposed.
        /// </summary>
        private void SubscribeToCurrentView(ViewModelBase view)
        {
            // Dispose previous subscription
            _currentViewSubscription?.Dispose();
            
            // Subscribe to view-specific property changes that affect navigation
            if (view is WelcomeViewModel welcomeVM)
            {
                // The current value is emitted at once, so navigation state is recomputed as soon
                // as the page is attached, not only on the next change.
                _currentViewSubscription = welcomeVM.WhenAnyValue(x => x.IsLicenseAccepted)
                    .Subscribe(_ => UpdateNavigationState());
            }
            else if (view is ModuleDetectionViewModel detectionVM)
            {
                _currentViewSubscription = detectionVM.WhenAnyValue(x => x.HasCompatibleModules)
                    .Subscribe(_ => UpdateNavigationState());
            }
            else if (view is ConfigurationViewModel configVM)
            {
                _currentViewSubscription = configVM.WhenAnyValue(x => x.IsValidConfiguration)
                    .Subscribe(_ => UpdateNavigationState());
            }
            else if (view is ProgressViewModel progressVM)
            {
                // When IsCompleted turns true, CanGoNext is set directly without checking
                // IsProcessing, so Next unlocks even if the processing flag is still set.
                // The sidebar's progress bar follows the page's overall progress.
                var progressSubscription = progressVM.WhenAnyValue(x => x.OverallProgress, x => x.CurrentOperation)
                    .Subscribe(update => UpdateProgress(update.Item1, update.Item2));
                // Both subscriptions go into one CompositeDisposable so the next page change
                // disposes them together.
                _currentViewSubscription = new CompositeDisposable(progressSubscription, progressVM.WhenAnyValue(x => x.IsCompleted)
                    .Subscribe(isCompleted => 
                    {
                        // The patch run starts with this view and ends when IsCompleted turns
                        // true; IsProcessing follows it and shows the footer Cancel meanwhile.
                        SetProcessing(!isCompleted);
                        // The first emission is false, so attaching the page marks processing at
                        // once, which disables Back and enables Cancel.
                        if (isCompleted)
                        {
                            // Set again after the recompute in SetProcessing; the value matches
                            // because the progress branch there also ignores IsProcessing.
                            CanGoNext = _currentStepIndex < NavigationSteps.Count - 1;
                            _logger?.LogInformation("Patch installation completed. Success: {Success}", progressVM.IsSuccessful);
                            // Replaces whatever operation text the progress subscription last
                            // wrote into StatusMessage.
                            StatusMessage = progressVM.IsSuccessful ? 
                                "Patch installation completed successfully" : 
                                "Patch installation failed";
                                
                            // Store reference for completion step
                            _completedProgressViewModel = progressVM;
                        }
                    }));
            }
        }

        #endregion

        #region Command Implementations


        /// <summary>
        /// Asks a progress page to stop and clears IsProcessing, which also disables this command.
        /// IsProcessing is set directly rather than through SetProcessing, so Back and Next are
        /// recomputed only on the next change of a watched page property.
        /// </summary>
        private void Cancel()
        {
            _logger?.LogInformation("User cancelled patch operation");
            
            // If we're in progress view, cancel the operation
            if (CurrentView is ProgressViewModel progressVM)
            {
                progressVM.Cancel();
            }
            
            IsProcessing = false;
            StatusMessage = "Operation cancelled";
        }

        private void Close()
        {
            _logger?.LogInformation("Closing application");
            // Ends the process at once with exit code 0; nothing after this call runs.
            Environment.Exit(0);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the application progress and status
        /// </summary>
        public void UpdateProgress(double progress, string message)
        {
            // Both values are stored as given; no range check is applied to progress.
            Progress = progress;
            StatusMessage = message;
        }

        /// <summary>
        /// Sets the processing state
        /// </summary>
        public void SetProcessing(bool isProcessing, string? statusMessage = null)
        {
            IsProcessing = isProcessing;
            if (statusMessage != null)
            {
                StatusMessage = statusMessage;
            }
            // Recomputes the buttons so a change of the processing flag takes effect at once.
            UpdateNavigationState();
        }

        #endregion
        
        #region Patch Configuration Loading

        /// <summary>
        /// Loads the patch configuration from embedded data or external file.
        /// Tries embedded data first (production), then external file locations (development).
        /// </summary>
        private void LoadPatchConfiguration()
        {
            // Any exception, such as an unreadable file or malformed JSON, ends the whole search;
            // later paths are not tried and the default version is set.
            try
            {
                // First try to load from embedded data (production mode)
                _patchConfiguration = EmbeddedDataLoader.LoadPatchConfiguration(_logger);
                
                // The version comes from the product version, else the patch info version, else
                // 1.0.0.
                if (_patchConfiguration != null)
                {
                    // Update product version from patch configuration
                    ApplicationVersion = _patchConfiguration.TargetProducts?.ProductVersion ?? _patchConfiguration.PatchInfo?.Version ?? "1.0.0";
                    
                    _logger?.LogInformation("Loaded patch configuration from embedded data");
                    _logger?.LogInformation("Product version: {Version}", ApplicationVersion);
                    _logger?.LogInformation("Configured modules: {Modules}", 
                        string.Join(", ", _patchConfiguration.TargetProducts?.Modules?.Keys ?? Enumerable.Empty<string>()));
                    return;
                }
                
                // If embedded data fails, try external file locations (development mode)
                // Also add additional fallback paths for production builds
                var configPaths = new[]
                {
                    // Primary: Config file in same directory as executable
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patch-config.json"),
                    // Secondary: Config file in project root (for development/testing)
                    Path.Combine(Directory.GetCurrentDirectory(), "patch-config.json"),
                    // Tertiary: Try relative path from build output to PatchBuilder output
                    Path.Combine(Directory.GetCurrentDirectory(), "publish", "PatchBuilder", "patch-config.json"),
                    // Quaternary: Single file output locations
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publish", "PatchBuilder", "patch-config.json"),
                    // Fallback: Try standard locations
                    "patch-config.json"
                };
                
                _logger?.LogInformation("Embedded patch data not found, trying external file locations for development mode");
                
                // Paths are tried in order and the first file that exists and parses to a non-null
                // configuration wins; a file whose JSON is the literal null is skipped and the
                // search goes on.
                foreach (var configPath in configPaths)
                {
                    if (File.Exists(configPath))
                    {
                        var configJson = File.ReadAllText(configPath);
                        // Lenient parsing: property names match regardless of case, comments are
                        // skipped and trailing commas are allowed.
                        var jsonOptions = new System.Text.Json.JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                            AllowTrailingCommas = true
                        };
                        
                        _patchConfiguration = System.Text.Json.JsonSerializer.Deserialize<PatchConfiguration>(configJson, jsonOptions);
                        
                        if (_patchConfiguration != null)
                        {
                            // Update product version from patch configuration
                            ApplicationVersion = _patchConfiguration.TargetProducts?.ProductVersion ?? _patchConfiguration.PatchInfo?.Version ?? "1.0.0";
                            
                            _logger?.LogInformation("Loaded patch configuration from external file: {ConfigPath}", configPath);
                            _logger?.LogInformation("Product version: {Version}", ApplicationVersion);
                            _logger?.LogInformation("Configured modules: {Modules}", 
                                string.Join(", ", _patchConfiguration.TargetProducts?.Modules?.Keys ?? Enumerable.Empty<string>()));
                            return;
                        }
                    }
                }

                // Reached when no source gave a configuration; _patchConfiguration stays null and
                // the detection page receives null.
                _logger?.LogWarning("Could not find or parse patch configuration from embedded data or external files");
                _logger?.LogWarning("External paths searched: {Paths}", string.Join(", ", configPaths));
                ApplicationVersion = "1.0.0";
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error loading patch configuration");
                ApplicationVersion = "1.0.0";
            }
        }
        
        #endregion
    }

    /// <summary>
    /// Represents a navigation step in the application
    /// </summary>
    public class NavigationStep : ReactiveObject
    {
        /// <summary>
        /// Every property raises a change notification, so bindings to a step update when GoNext or
        /// NavigateToStep flips IsCompleted or IsCurrent.
        /// </summary>
        private string _name = string.Empty;
        private string _description = string.Empty;
        private bool _isCompleted;
        private bool _isCurrent;

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set => this.RaiseAndSetIfChanged(ref _isCompleted, value);
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set => this.RaiseAndSetIfChanged(ref _isCurrent, value);
        }
    }
}
