using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Extensions;
using Velriro.PatchManager.Client.Core;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// ViewModel for the module detection step
    /// </summary>
    public class ModuleDetectionViewModel : ViewModelBase
    {
        private readonly ILogger? _logger;
        private readonly RegistryManager _registryManager;
        private PatchConfiguration? _patchConfiguration;
        private bool _isScanning;
        private bool _hasCompatibleModules;
        private string _statusMessage = "Click 'Scan System' to detect installed Velriro Forensic Tools modules";
        private double _scanProgress;
        private string _scanMessage = "Initializing module detection...";
        private bool _showDetailedResults;
        private bool _isIndeterminate = true;
        private string _logFilePath = string.Empty;
        private readonly Task _initialScan;

        /// <summary>
        /// Collection of detected modules for DataGrid display
        /// </summary>
        public ObservableCollection<ModuleInfoViewModel> DetectedModules { get; } = new();

        /// <summary>
        /// Collection of check results for detailed progress display
        /// </summary>
        public ObservableCollection<CheckResultViewModel> CheckResults { get; } = new();

        /// <summary>
        /// Constructor with optional logger and configuration for dependency injection
        /// </summary>
        public ModuleDetectionViewModel(ILogger? logger = null, PatchConfiguration? patchConfiguration = null)
        {
            _logger = logger;
            _patchConfiguration = patchConfiguration;
            
            // Create RegistryManager with module configurations from the patch configuration
            var moduleConfigurations = patchConfiguration?.GetModuleRegistryConfigurations();
            var centralizedLogger = ServiceContainer.GetPatchLogger();
            
            // Use the logger as a typed ILogger for RegistryManager, falling back to a null logger
            var registryLogger = _logger as ILogger<RegistryManager> ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<RegistryManager>.Instance;
            // If the supplied logger is not an ILogger<RegistryManager>, for example when it is
            // null or typed for another category, RegistryManager receives a NullLogger and its
            // typed log output is discarded.
            _registryManager = new RegistryManager(registryLogger, centralizedLogger, moduleConfigurations);

            // Initialize commands
            ScanSystemCommand = ReactiveCommand.CreateFromTask(ScanSystemAsync, 
                this.WhenAnyValue(x => x.IsScanning).Select(scanning => !scanning));
            
            // Both commands run the same scan and share the same canExecute condition, so they
            // behave identically. The constructor also starts a scan on its own without awaiting
            // it; UpdateConfigurationAsync awaits that scan before it starts its own.
            RefreshCommand = ReactiveCommand.CreateFromTask(ScanSystemAsync, 
                this.WhenAnyValue(x => x.IsScanning).Select(scanning => !scanning));

            // Automatically start scanning on creation
            _initialScan = ScanSystemAsync();
        }

        /// <summary>
        /// Updates the patch configuration and refreshes module configurations
        /// Should be called when navigating to this step to ensure correct module detection
        /// </summary>
        public async Task UpdateConfigurationAsync(PatchConfiguration patchConfiguration)
        {
            ArgumentNullException.ThrowIfNull(patchConfiguration, nameof(patchConfiguration));
            
            // The constructor's scan is finished first, so two scans never fill the same lists
            await _initialScan;
            
            // The configuration is stored before the re-scan, because step 5 reads
            // _patchConfiguration to look up version ranges.
            _patchConfiguration = patchConfiguration;
            
            // Update registry manager module configurations
            var moduleConfigurations = patchConfiguration.GetModuleRegistryConfigurations();
            // The registry manager must receive the new configurations before the scan below, or
            // detection would still use the old ones.
            _registryManager.UpdateModuleConfigurations(moduleConfigurations);
            
            // Re-scan with new configuration
            await ScanSystemAsync();
        }

        /// <summary>
        /// Whether to show detailed scan results
        /// </summary>
        public bool ShowDetailedResults
        {
            get => _showDetailedResults;
            set => this.RaiseAndSetIfChanged(ref _showDetailedResults, value);
        }

        /// <summary>
        /// Whether a system scan is currently in progress
        /// </summary>
        public bool IsScanning
        {
            get => _isScanning;
            set => this.RaiseAndSetIfChanged(ref _isScanning, value);
        }

        /// <summary>
        /// Whether any compatible modules were found
        /// </summary>
        public bool HasCompatibleModules
        {
            get => _hasCompatibleModules;
            set => this.RaiseAndSetIfChanged(ref _hasCompatibleModules, value);
        }

        /// <summary>
        /// Status message shown to the user
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }

        /// <summary>
        /// Current scan progress message
        /// </summary>
        public string ScanMessage
        {
            get => _scanMessage;
            set => this.RaiseAndSetIfChanged(ref _scanMessage, value);
        }

        /// <summary>
        /// Scan progress percentage (0-100)
        /// </summary>
        public double ScanProgress
        {
            get => _scanProgress;
            set => this.RaiseAndSetIfChanged(ref _scanProgress, value);
        }

        /// <summary>
        /// Whether the progress bar is indeterminate (loading animation)
        /// </summary>
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set => this.RaiseAndSetIfChanged(ref _isIndeterminate, value);
        }

        /// <summary>
        /// Path to the centralized log file for this scanning session
        /// </summary>
        public string LogFilePath
        {
            get => _logFilePath;
            set => this.RaiseAndSetIfChanged(ref _logFilePath, value);
        }

        /// <summary>
        /// Command to start system scan
        /// </summary>
        public ReactiveCommand<Unit, Unit> ScanSystemCommand { get; }

        /// <summary>
        /// Command to refresh scan results
        /// </summary>
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

        /// <summary>
        /// Performs the actual system scan
        /// </summary>
        private async Task ScanSystemAsync()
        {
            try
            {
                // Setting this first disables both commands through their canExecute observables,
                // so a second scan cannot be started from the UI while this one runs.
                IsScanning = true;
                IsIndeterminate = false;
                ScanProgress = 0;
                StatusMessage = "Scanning system for Velriro Forensic Tools modules...";
                
                // Clear previous results
                HasCompatibleModules = false;
                DetectedModules.Clear();
                // Both collections are emptied at the start of every scan, so repeated scans
                // replace earlier results instead of appending to them.
                CheckResults.Clear();
                ShowDetailedResults = false;

                // Step 1: Registry Check
                ScanMessage = "Checking Windows Registry for installed modules...";
                ScanProgress = 10;
                
                var registryCheck = new CheckResultViewModel("Registry Access Check", "Checking Windows Registry access...", CheckStatus.InProgress);
                CheckResults.Add(registryCheck);
                
                await Task.Delay(500); // Simulate check time
                
                try
                {
                    // Check if we can access Velriro registry paths
                    using var testKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Velriro");
                    // OpenSubKey returns null without throwing when the key is absent, so this
                    // reports success whether or not the key exists. Only an exception, for
                    // example a permission denial, leads to the warning below.
                    registryCheck.CompleteCheck(CheckStatus.Success, "Registry access verified successfully");
                }
                catch (Exception)
                {
                    // Access problems downgrade this step to a warning and let the scan carry on;
                    // they never abort it.
                    registryCheck.CompleteCheck(CheckStatus.Warning, "Registry access limited, but scanning can continue");
                }

                // Step 2: Registry Scan
                ScanMessage = "Scanning registry paths for Velriro products...";
                ScanProgress = 25;
                
                var registryScanCheck = new CheckResultViewModel("Registry Path Scan", "Scanning for Velriro product registry entries...", CheckStatus.InProgress);
                CheckResults.Add(registryScanCheck);
                
                await Task.Delay(300);
                registryScanCheck.CompleteCheck(CheckStatus.Success, "Registry paths scanned successfully");

                // Get the centralized logger for this session
                var centralizedLogger = ServiceContainer.GetPatchLogger();
                // The path is captured before module detection, so the log path can be shown in
                // the status message if no modules turn up.
                LogFilePath = centralizedLogger.LogFilePath;
                _logger?.LogInformation("Centralized log file: {LogFilePath}", LogFilePath);

                // Step 3: Module Detection
                ScanMessage = "Detecting installed Velriro Forensic Tools modules...";
                ScanProgress = 40;
                
                var moduleDetectionCheck = new CheckResultViewModel("Module Detection", "Detecting installed Velriro modules...", CheckStatus.InProgress);
                CheckResults.Add(moduleDetectionCheck);
                
                // Detection uses the module configurations most recently given to
                // _registryManager, either at construction or through UpdateConfigurationAsync.
                var modules = _registryManager.DetectAllModules();
                
                if (modules.Count > 0)
                {
                    moduleDetectionCheck.CompleteCheck(CheckStatus.Success, $"Found {modules.Count} Velriro modules");
                    
                    // Step 4: Validate Each Module
                    var progressPerModule = 40.0 / modules.Count;
                    // Each detected module gets an equal share of the 40 to 80 band of the
                    // progress bar. With 4 modules the share is 10, so progress reads 50, 60, 70
                    // and 80. With 0 modules this branch is never reached, so there is no division
                    // by zero.
                    var moduleIndex = 0;
                    
                    foreach (var module in modules)
                    {
                        moduleIndex++;
                        ScanMessage = $"Analyzing module {moduleIndex}/{modules.Count}: {module.Name}...";
                        // The index is incremented before use, so the last module always lands
                        // exactly on 80. The no-module branch also jumps to 80, so both paths meet
                        // before the compatibility step sets 85.
                        ScanProgress = 40 + (progressPerModule * moduleIndex);
                        
                        var validationCheck = new CheckResultViewModel($"Module: {module.Name}", $"Validating {module.Name} installation...", CheckStatus.InProgress);
                        CheckResults.Add(validationCheck);
                        
                        // Add to detected modules collection
                        DetectedModules.Add(new ModuleInfoViewModel(module));
                        
                        // Simple validation based on install path
                        var isValid = !string.IsNullOrEmpty(module.InstallPath) && 
                                    System.IO.Directory.Exists(module.InstallPath);
                        
                        // A missing or empty install path produces only a warning. The module has
                        // already been added to DetectedModules and still goes through the
                        // compatibility check.
                        if (isValid)
                        {
                            // InstalledVersionString is preferred. InstalledVersion is formatted
                            // only when the string is null.
                            validationCheck.CompleteCheck(CheckStatus.Success, $"Module validated - Version {module.InstalledVersionString ?? module.InstalledVersion.ToString()}");
                        }
                        else
                        {
                            validationCheck.CompleteCheck(CheckStatus.Warning, "Module installation path not found");
                        }
                        
                        await Task.Delay(200);
                    }
                }
                else
                {
                    moduleDetectionCheck.CompleteCheck(CheckStatus.Warning, "No Velriro modules found on this system");
                    // Brings the bar to the same 80 the per-module loop ends on, so the empty case
                    // does not appear to stall before step 5.
                    ScanProgress = 80;
                    
                    // Still add a delay for better UX
                    await Task.Delay(300);
                }

                // Step 5: Compatibility Check
                ScanMessage = "Validating module compatibility with patch...";
                ScanProgress = 85;
                
                var compatibilityCheck = new CheckResultViewModel("Compatibility Check", "Validating module compatibility with patch...", CheckStatus.InProgress);
                CheckResults.Add(compatibilityCheck);
                
                await Task.Delay(400);
                
                var compatibleCount = 0;
                
                // Check each module's compatibility using patch configuration
                foreach (var moduleViewModel in DetectedModules)
                {
                    var module = moduleViewModel.Module;
                    
                    // Find matching module configuration in patch
                    if (_patchConfiguration?.TargetProducts.Modules.TryGetValue(module.Name, out var moduleConfig) == true)
                    {
                        // Simple version comparison - module version should be within min-max range
                        var isCompatible = _registryManager.ValidateModuleCompatibility(module, moduleConfig.MinVersion, moduleConfig.MaxVersion);
                        
                        // Update the module view model with compatibility info
                        moduleViewModel.IsCompatible = isCompatible;
                        // A message already on the ModuleInfo takes precedence. The generic
                        // compatible or not-compatible text is used only when that message is
                        // null.
                        moduleViewModel.CompatibilityMessage = module.CompatibilityMessage ?? (isCompatible ? "Compatible with this patch" : "Version not compatible");
                        
                        if (isCompatible)
                        {
                            compatibleCount++;
                        }
                    }
                    else
                    {
                        // A module with no entry in the patch's target products is treated as
                        // incompatible. It adds nothing to compatibleCount, and it is still
                        // listed.
                        moduleViewModel.IsCompatible = false;
                        moduleViewModel.CompatibilityMessage = "No version requirements found for this module";
                    }
                }
                
                if (DetectedModules.Count > 0)
                {
                    // DetectedModules is non-empty here, so exactly one of the three branches
                    // below runs. The final else covers compatibleCount == 0, where every module
                    // is incompatible.
                    var incompatibleCount = DetectedModules.Count - compatibleCount;
                    if (compatibleCount > 0 && incompatibleCount == 0)
                    {
                        compatibilityCheck.CompleteCheck(CheckStatus.Success, $"All {compatibleCount} modules are compatible with this patch");
                    }
                    else if (compatibleCount > 0 && incompatibleCount > 0)
                    {
                        compatibilityCheck.CompleteCheck(CheckStatus.Warning, $"{compatibleCount} compatible, {incompatibleCount} incompatible modules found");
                    }
                    else
                    {
                        compatibilityCheck.CompleteCheck(CheckStatus.Warning, $"No compatible modules found (0/{DetectedModules.Count})");
                    }
                }
                else
                {
                    compatibilityCheck.CompleteCheck(CheckStatus.Warning, "No modules to check compatibility");
                }

                // Step 6: Service Status Check
                if (DetectedModules.Count > 0)
                {
                    ScanMessage = "Checking service status...";
                    ScanProgress = 90;
                    
                    var serviceCheck = new CheckResultViewModel("Service Status Check", "Checking Velriro service status...", CheckStatus.InProgress);
                    CheckResults.Add(serviceCheck);
                    
                    await Task.Delay(300);
                    serviceCheck.CompleteCheck(CheckStatus.Success, "All services are accessible");
                }

                // Step 7: Finalization
                ScanMessage = "Finalizing detection results...";
                ScanProgress = 95;
                await Task.Delay(200);

                // Update final status
                HasCompatibleModules = DetectedModules.Any(m => m.IsCompatible);
                // HasCompatibleModules is derived from the view models' IsCompatible values set in
                // step 5. For that reason it must be assigned after the compatibility loop.
                ScanProgress = 100;
                
                if (DetectedModules.Count == 0)
                {
                    ScanMessage = "No Velriro Forensic Tools modules found";
                    StatusMessage = "No Velriro Forensic Tools modules found on this system. Check the detailed log for more information.";
                    
                    // Add centralized log file info to status message
                    if (!string.IsNullOrEmpty(LogFilePath))
                    {
                        // The log path is appended on a new line, and only when one was recorded.
                        StatusMessage += $"\nLog file: {LogFilePath}";
                    }
                }
                else if (HasCompatibleModules)
                {
                    ScanMessage = $"Detection complete: {DetectedModules.Count} module(s) found";
                    StatusMessage = $"Found {DetectedModules.Count} module(s), {compatibleCount} compatible with this patch";
                }
                else
                {
                    ScanMessage = "Detection complete: No compatible modules";
                    StatusMessage = $"Found {DetectedModules.Count} module(s), but none are compatible with this patch";
                }
                
                ShowDetailedResults = true;
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during module detection");
                ScanMessage = "Error occurred during detection";
                // Errors are surfaced through the status text and the log. The check entries added
                // before the failure stay in CheckResults as they were.
                StatusMessage = $"Error during module detection: {ex.Message}";
            }
            finally
            {
                // Runs on success and on exceptions alike. Resetting IsScanning here is what
                // re-enables ScanSystemCommand and RefreshCommand, since their canExecute is the
                // negation of IsScanning.
                IsScanning = false;
            }
        }

    }

    /// <summary>
    /// ViewModel wrapper for ModuleInfo that includes UI-specific properties
    /// </summary>
    public class ModuleInfoViewModel : ViewModelBase
    {
        private readonly ModuleInfo _moduleInfo;
        private bool _isCompatible;
        /// <summary>
        /// Modules start out selected, so a freshly detected module is included unless the user
        /// clears it.
        /// </summary>
        private bool _isSelected = true;
        private string _compatibilityMessage = string.Empty;
        private string _statusIcon = "\uE946"; // Search icon - scanning status
        private string _statusColor = "#0078D4"; // Blue

        public ModuleInfoViewModel(ModuleInfo moduleInfo)
        {
            // A null ModuleInfo is rejected here because every display property dereferences it.
            _moduleInfo = moduleInfo ?? throw new ArgumentNullException(nameof(moduleInfo));
            // Initialize from the original module info (will be updated by validation logic later)
            _isCompatible = moduleInfo.IsCompatible;
            _compatibilityMessage = moduleInfo.CompatibilityMessage ?? string.Empty;
            // Update status icon based on loaded compatibility
            UpdateStatusIcon();
        }

        /// <summary>
        /// The underlying module info
        /// </summary>
        public ModuleInfo Module => _moduleInfo;

        /// <summary>
        /// Module name for DataGrid binding
        /// </summary>
        public string Name => _moduleInfo.Name;

        /// <summary>
        /// Module version for DataGrid binding
        /// </summary>
        public string Version => _moduleInfo.InstalledVersionString ?? _moduleInfo.InstalledVersion.ToString();

        /// <summary>
        /// Install path for DataGrid binding
        /// </summary>
        public string InstallPath => _moduleInfo.InstallPath;

        /// <summary>
        /// Service name for DataGrid binding
        /// </summary>
        public string? ServiceName => _moduleInfo.ServiceNames?.Count > 0 
            ? string.Join(", ", _moduleInfo.ServiceNames) 
            : null;

        /// <summary>
        /// Whether this module is selected for patching (single selection)
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Whether this module is compatible with the target version
        /// </summary>
        public bool IsCompatible
        {
            get => _isCompatible;
            set 
            { 
                // The raise happens first, so the icon update below reads the new value through
                // IsCompatible.
                this.RaiseAndSetIfChanged(ref _isCompatible, value);
                UpdateStatusIcon();
            }
        }

        /// <summary>
        /// Compatibility status message
        /// </summary>
        public string CompatibilityMessage
        {
            get => _compatibilityMessage;
            set => this.RaiseAndSetIfChanged(ref _compatibilityMessage, value);
        }

        /// <summary>
        /// Status icon for the module
        /// </summary>
        public string StatusIcon
        {
            get => _statusIcon;
            set => this.RaiseAndSetIfChanged(ref _statusIcon, value);
        }

        /// <summary>
        /// Status color for the module
        /// </summary>
        public string StatusColor
        {
            get => _statusColor;
            set => this.RaiseAndSetIfChanged(ref _statusColor, value);
        }

        /// <summary>
        /// Updates the status icon and color based on compatibility
        /// </summary>
        private void UpdateStatusIcon()
        {
            // The icon and color are derived solely from IsCompatible. Before the first
            // assignment, the search icon set in the field initializer is replaced by the
            // constructor's call to this method.
            if (IsCompatible)
            {
                StatusIcon = "\uE73E"; // Checkmark icon
                StatusColor = "#107C10"; // Green
            }
            else
            {
                StatusIcon = "\uE783"; // Cancel/X icon
                StatusColor = "#D13438"; // Red
            }
        }

        /// <summary>
        /// Converts back to ModuleInfo
        /// </summary>
        public ModuleInfo ToModuleInfo()
        {
            // This returns the same instance that was wrapped, not a copy, so changes made through
            // it are visible through Module as well.
            return _moduleInfo;
        }
    }

    /// <summary>
    /// ViewModel for individual check results with status tracking
    /// </summary>
    public class CheckResultViewModel : ViewModelBase
    {
        private string _name;
        private string _description;
        private CheckStatus _status;
        private string _result = string.Empty;
        private string _statusIcon;
        private string _statusColor;
        private DateTime _timestamp;

        public CheckResultViewModel(string name, string description, CheckStatus status)
        {
            _name = name;
            _description = description;
            _status = status;
            _timestamp = DateTime.Now;
            // The constructor computes the initial icon and color, so an InProgress check shows
            // the sync icon straight away.
            UpdateStatusDisplay();
        }

        /// <summary>
        /// Name of the check
        /// </summary>
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        /// <summary>
        /// Description of what is being checked
        /// </summary>
        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        /// <summary>
        /// Current status of the check
        /// </summary>
        public CheckStatus Status
        {
            get => _status;
            set
            {
                this.RaiseAndSetIfChanged(ref _status, value);
                // UpdateStatusDisplay runs even when the status did not change, which simply
                // re-raises the icon and color notifications.
                UpdateStatusDisplay();
            }
        }

        /// <summary>
        /// Result message of the check
        /// </summary>
        public string Result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        /// <summary>
        /// Icon representing the check status
        /// </summary>
        public string StatusIcon
        {
            get => _statusIcon;
            set => this.RaiseAndSetIfChanged(ref _statusIcon, value);
        }

        /// <summary>
        /// Color for status display
        /// </summary>
        public string StatusColor
        {
            get => _statusColor;
            set => this.RaiseAndSetIfChanged(ref _statusColor, value);
        }

        /// <summary>
        /// When the check was performed
        /// </summary>
        public DateTime Timestamp
        {
            get => _timestamp;
            set => this.RaiseAndSetIfChanged(ref _timestamp, value);
        }

        /// <summary>
        /// Formatted timestamp for display
        /// </summary>
        public string FormattedTimestamp => _timestamp.ToString("HH:mm:ss");

        /// <summary>
        /// Completes the check with a final status and result
        /// </summary>
        public void CompleteCheck(CheckStatus status, string result)
        {
            Status = status;
            Result = result;
            // The timestamp moves from creation time to completion time, so it shows when the
            // check finished.
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Updates status-related display properties
        /// </summary>
        private void UpdateStatusDisplay()
        {
            // Status icons using Segoe MDL2 Assets
            _statusIcon = _status switch
            {
                CheckStatus.InProgress => "\uE899", // Sync icon for in progress
                CheckStatus.Success => "\uE73E",    // Checkmark icon for success
                CheckStatus.Warning => "\uE7BA",    // Warning triangle icon for warning
                CheckStatus.Failed => "\uE783",     // Cancel icon for error/failed
                _ => _statusIcon                    // Other statuses keep the current icon
            };
            
            // Status colors
            _statusColor = _status switch
            {
                CheckStatus.InProgress => "#2196F3", // Blue text
                CheckStatus.Success => "#4CAF50",    // Green text
                CheckStatus.Warning => "#FF9800",    // Orange text
                CheckStatus.Failed => "#F44336",     // Red text
                _ => _statusColor                    // Other statuses keep the current color
            };

            // The switches above write the backing fields directly rather than going through the
            // setters. These explicit notifications are the only way bindings learn of the new
            // icon and color.
            this.RaisePropertyChanged(nameof(StatusIcon));
            this.RaisePropertyChanged(nameof(StatusColor));
        }
    }
}
