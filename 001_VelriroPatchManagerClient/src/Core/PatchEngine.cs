/*
 * Applies a zipped patch package to the installed modules. ApplyPatchAsync unpacks it through
 * ExtractPatchAsync, validates the target modules, records their current versions, stops their
 * services and processes, optionally backs up the affected files and directories, patches each
 * module in order, restarts the services and then writes new version values to the registry.
 * Services and processes are stopped before the backup so that both the backup and the patch run
 * against released files, and the backup manifest is saved before any module is patched. A failed
 * module or a service that will not start leads to a rollback when a backup exists, and to a
 * service restart when none does. Any other exception is passed to RecoverAfterFailureAsync along
 * with whatever backup, module list and stopped-service list exist at that point.
 */
using System.IO.Compression;
using System.Xml.Serialization;
using System.Text.Json;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Services;
using Velriro.PatchManager.Client.Services;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Main patch engine implementation for applying patches
/// </summary>
public sealed partial class PatchEngine : IDisposable
{
    /// <summary>
    /// Two logging sinks are kept. The injected ILogger takes structured messages, and the patch
    /// logger writes the patch log whose LogFilePath is reported in the finally block of
    /// ApplyPatchAsync.
    /// </summary>
    private readonly ILogger<PatchEngine> _logger;
    private readonly IPatchLogger _patchLogger;
    private readonly RegistryManager _registryManager;
    private readonly ServiceController _serviceController;
    private readonly BackupManager _backupManager;
    private readonly HashCache _hashCache;
    private readonly ProcessManager _processManager;
    /// <summary>
    /// The three dialog services are optional constructor arguments, so these fields may hold null.
    /// </summary>
    private readonly IServiceOperationDialogService _dialogService;
    private readonly IFileInUseDialogService _fileInUseDialogService;
    private readonly IRollbackDialogService _rollbackDialogService;
    /// <summary>
    /// Created once per engine, and its token is passed to every ApplyModulePatchAsync call, so one
    /// cancellation reaches every module of a run.
    /// </summary>
    private readonly CancellationTokenSource _cancellationSource;
    private bool _disposed;
    
    // Process names to terminate before patching
    private const string ProcessingHostProcessName = "ProcessingHost.exe";
    private const string ProcessingManagerProcessName = "ProcessingManager.exe";
    private const string ProcessingEngineProcessName = "ProcessingEngine.exe";
    private const string PliMonitorProcessName = "PLImonitor.exe";
    private const string AdLoaderProcessName = "ADLoader.exe";
    private const string AdIndexerProcessName = "ADIndexer.exe";
    private const string AdProcessorProcessName = "ADProcessor.exe";
    
    // FTK processes
    private const string FtkProcessName = "ftk.exe";
    private const string FtkPlusProcessName = "FTKPlus.exe";
    private const string FtkPlusLiteProcessName = "FTKPlusLite.exe";
    
    // FTK executable names
    private const string FtkExeFileName = "ftk.exe";
    /// <summary>
    /// FtkExeFileName holds the same text as FtkProcessName. One is grouped with the process names
    /// and the other with the executable file names.
    /// </summary>
    private const string FtkNaExeFileName = "ftkna.exe";
    
    // Retry counts (passed from parameters)
    private readonly int _fileAutomaticRetries;
    /// <summary>
    /// All four counts are stored as given, with no range check, and are logged once when the
    /// engine is built.
    /// </summary>
    private readonly int _fileManualRetries;
    private readonly int _serviceInternalRetries;
    private readonly int _serviceManualAttempts;

    // Track files skipped due to locks
    private readonly List<string> _skippedFiles = new List<string>();
    /// <summary>
    /// Guards _skippedFiles. The end-of-run summary in ApplyPatchAsync reads the list only while
    /// holding this lock.
    /// </summary>
    private readonly object _skippedFilesLock = new object();


    /// <summary>
    /// Initializes a new instance of the PatchEngine class
    /// </summary>
    public PatchEngine(
        ILogger<PatchEngine> logger,
        IPatchLogger patchLogger,
        RegistryManager registryManager,
        ServiceController serviceController,
        BackupManager backupManager,
        HashCache hashCache,
        ProcessManager processManager,
        IServiceOperationDialogService? dialogService = null,
        IFileInUseDialogService? fileInUseDialogService = null,
        IRollbackDialogService? rollbackDialogService = null,
        int fileAutomaticRetries = 3,
        int fileManualRetries = 3,
        int serviceInternalRetries = 4,
        int serviceManualAttempts = 4)
    {
        // Every collaborator that the patch steps call directly is required and fails fast with
        // ArgumentNullException. Only the dialog services may be left out.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _patchLogger = patchLogger ?? throw new ArgumentNullException(nameof(patchLogger));
        _registryManager = registryManager ?? throw new ArgumentNullException(nameof(registryManager));
        _serviceController = serviceController ?? throw new ArgumentNullException(nameof(serviceController));
        _backupManager = backupManager ?? throw new ArgumentNullException(nameof(backupManager));
        _hashCache = hashCache ?? throw new ArgumentNullException(nameof(hashCache));
        _processManager = processManager ?? throw new ArgumentNullException(nameof(processManager));
        // The null-forgiving operator only silences the nullable warning. A missing dialog service
        // is stored as null.
        _dialogService = dialogService!;
        _fileInUseDialogService = fileInUseDialogService!;
        _rollbackDialogService = rollbackDialogService!;
        // Owned by this engine rather than passed in, so callers cannot cancel a run through their
        // own token.
        _cancellationSource = new CancellationTokenSource();
        _fileAutomaticRetries = fileAutomaticRetries;
        _fileManualRetries = fileManualRetries;
        _serviceInternalRetries = serviceInternalRetries;
        _serviceManualAttempts = serviceManualAttempts;
        
        // Log retry configuration
        _patchLogger.LogInfo("PatchEngine retry configuration: File[automatic={0}, manual={1}], Service[internal={2}, manual={3}]",
            _fileAutomaticRetries, _fileManualRetries, _serviceInternalRetries, _serviceManualAttempts);
    }

    /// <summary>
    /// Applies a patch package to installed modules
    /// </summary>
    public async Task<PatchResult> ApplyPatchAsync(
        byte[] patchData,
        bool createBackup = true,
        string? backupLocation = null,
        IProgress<string>? progress = null)
    {
        // StartTime is taken before any work so that every return path can compute its duration
        // against it.
        var result = new PatchResult
        {
            StartTime = DateTime.UtcNow
        };
        // Declared outside the try so that the catch can still roll back, or start the services
        // that were stopped, after a failure that no path below handled.
        List<ModuleInfo>? validModules = null;
        // stoppedServices stays null until step 3 returns. backupInfo stays null when backup is
        // disabled or has not finished. The catch block therefore sees exactly how far the run
        // got.
        List<string>? stoppedServices = null;
        BackupInfo? backupInfo = null;

        try
        {
            _logger.LogInformation("Starting patch application");
            progress?.Report("Initializing patch process...");

            // Step 1: Extract and validate patch package
            _patchLogger.LogInfo("STEP 1: EXTRACTING PATCH PACKAGE...");
            progress?.Report("Extracting patch data...");
            // A missing or unreadable config or manifest throws InvalidOperationException here.
            // The outer catch then handles it while nothing has been stopped or backed up.
            var (config, manifest, files) = await ExtractPatchAsync(patchData);
            
            // Log patch start with complete details
            _patchLogger.LogPatchStart(config, backupLocation);

            // Step 2: Detect installed modules
            _patchLogger.LogInfo("STEP 2: DETECTING INSTALLED MODULES...");
            progress?.Report("Detecting installed modules...");
            (var modulesValid, var validationError, validModules) = await ValidateModulesAsync(config, manifest);
            // This early return comes before any service is stopped, so there is nothing to
            // restart. The finally block still runs afterward and overwrites EndTime.
            if (!modulesValid)
            {
                _patchLogger.LogError(new Exception(validationError), "Module validation failed");
                result.IsSuccess = false;
                result.Message = validationError!;
                result.EndTime = DateTime.UtcNow;
                _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                return result;
            }

            // Step 2.5: Capture current versions for rollback capability
            _patchLogger.LogInfo("Capturing current module versions for rollback capability...");
            progress?.Report("Capturing current versions...");
            // The returned map may include a "__SUITE__" entry, which step 5 copies separately
            // into PreviousSuiteVersion.
            var previousVersions = await CaptureCurrentVersionsAsync(validModules, config);
            _patchLogger.LogInfo("Captured {0} version entries for rollback", previousVersions.Count);

            // Step 3: Stop all services and terminate processes BEFORE any backup or patching
            // This ensures all files are unlocked and ready for both backup and patching
            _patchLogger.LogInfo("STEP 3: STOPPING ALL SERVICES BEFORE PATCHING...");
            // The returned list names the services that this run stopped. Step 7 and the failure
            // paths use it to decide what to start again.
            stoppedServices = await StopAllServicesForModulesAsync(
                validModules, 
                progress);

            // Step 4: Terminate all processes BEFORE any backup or patching
            _patchLogger.LogInfo("STEP 4: TERMINATING ALL PROCESSES BEFORE PATCHING...");
            // Runs after the service stop so that processes the services would respawn are already
            // gone before the backup touches files.
            await TerminateAllProcessesForModulesAsync(
                validModules, 
                progress);

            // Step 5: Create backup if enabled (now all files are free for backup operations)
            if (createBackup)
            {
                _patchLogger.LogInfo("STEP 5: CREATING BACKUP OF EXISTING FILES AND DIRECTORIES...");
                progress?.Report("Creating backup of existing files and directories...");
                
                // 5a. Collect files to backup
                var filesToBackup = await CollectFilesToBackupAsync(
                    validModules,
                    manifest,
                    files);

                // The count includes every collected entry. The loop below only adds a debug line
                // with the size for targets that currently exist on disk.
                _patchLogger.LogInfo("Files to backup: {0}", filesToBackup.Count);
                foreach (var file in filesToBackup)
                {
                    if (File.Exists(file.TargetPath))
                    {
                        var fileInfo = new FileInfo(file.TargetPath);
                        _patchLogger.LogDebug("Backing up file: {0} (Size: {1} bytes)", 
                            file.TargetPath, fileInfo.Length);
                    }
                }
                
                // 5b. Collect directories to backup
                var directoriesToBackup = await CollectDirectoriesToBackupAsync(
                    validModules,
                    manifest);
                
                _patchLogger.LogInfo("Directories to backup: {0}", directoriesToBackup.Count);
                // As with files, the debug line is written only for directories that exist. The
                // tuple also carries the backup target directory and the owning module.
                foreach (var (dirPath, backupTargetDir, moduleName) in directoriesToBackup)
                {
                    if (Directory.Exists(dirPath))
                    {
                        _patchLogger.LogDebug("Backing up directory: {0} (Module: {1})", 
                            dirPath, moduleName);
                    }
                }
                
                // 5c. Create combined backup (files + directories)
                if (directoriesToBackup.Count > 0)
                {
                    // Create backup with both files and directories
                    // First, create backup for files
                    backupInfo = await _backupManager.CreateBackupAsync(
                        filesToBackup,
                        config.PatchInfo.Id,
                        backupLocation);

                    // Then, add directory backups
                    if (directoriesToBackup.Count > 0)
                    {
                        // Each directory is backed up into the location chosen by the file backup
                        // and merged into the same BackupInfo. For example, a file backup of 10
                        // entries plus a directory of 3 files totalling 300 bytes gives 13
                        // BackedUpFiles and a TotalSize 300 bytes larger.
                        foreach (var (dirPath, backupTargetDir, moduleName) in directoriesToBackup)
                        {
                            var dirBackup = await _backupManager.CreateDirectoryBackupAsync(
                                new Dictionary<string, string> { { dirPath, backupTargetDir } },
                                config.PatchInfo.Id,
                                backupInfo.BackupLocation,
                                moduleName);
                            
                            // Merge directory backup info into main backup info
                            foreach (var dirFile in dirBackup.BackedUpFiles)
                            {
                                backupInfo.BackedUpFiles.Add(dirFile);
                            }
                            backupInfo.TotalSize += dirBackup.TotalSize;
                        }
                    }
                }
                else
                {
                    // No directories, just create file backup
                    backupInfo = await _backupManager.CreateBackupAsync(
                        filesToBackup,
                        config.PatchInfo.Id,
                        backupLocation);
                }
                
                // Store version information in backup manifest for rollback capability
                backupInfo.PreviousModuleVersions = previousVersions;
                // Storing the versions and the full configuration in the backup lets a later
                // rollback restore version values as well as files.
                backupInfo.PatchConfiguration = config;
                
                // Store suite version if available
                if (previousVersions.TryGetValue("__SUITE__", out var suiteVersion))
                {
                    // The suite version is taken out of the module map under its reserved key.
                    backupInfo.PreviousSuiteVersion = suiteVersion;
                }
                
                // Save the updated backup manifest with version information
                await _backupManager.SaveBackupManifestAsync(backupInfo);
                // The manifest was saved above, before step 6 changes any module file, so it
                // already holds the versions and configuration if the run fails mid-patch.
                _patchLogger.LogInfo("Saved rollback information to backup manifest");
                
                result.BackupInfo = backupInfo;
                
                _patchLogger.LogBackupCreated(backupInfo.BackupLocation, backupInfo.BackedUpFiles.Count, backupInfo.TotalSize);
                progress?.Report($"Backup completed - {backupInfo.BackedUpFiles.Count} files backed up");
            }
            else
            {
                // With backup off, backupInfo stays null, so every failure below takes the
                // no-rollback branch.
                _patchLogger.LogInfo("STEP 5: BACKUP SKIPPED (User opted out of backup creation)");
                progress?.Report("Backup skipped as per user preference...");
            }

            // Step 6: Apply patches to each module
            _patchLogger.LogInfo("STEP 6: APPLYING PATCHES TO {0} VALIDATED MODULES...", validModules.Count);
            progress?.Report($"Applying patches to {validModules.Count} modules...");
            // Holds only the modules that finished successfully. It feeds the failure messages and
            // the OutsideX64 check in step 8c.
            var patchedModules = new List<string>();

            foreach (var module in validModules)
            {
                _patchLogger.LogInfo("Processing module: {0} (Install Path: {1})", module.Name, module.InstallPath);
                progress?.Report($"{module.Name}: Starting module patch...");
                
                // Get product version from config - look up by module name (e.g., "ADLogger", not "ADLoader")
                // The key in TargetProducts.Modules is the module name, not the process name
                string? moduleProductVersion = null;
                // The version is null when the module has no entry or its ProductVersion is blank.
                // ApplyModulePatchAsync receives it as given.
                if (config.TargetProducts.Modules.TryGetValue(module.Name, out var moduleConfig) && 
                    !string.IsNullOrWhiteSpace(moduleConfig.ProductVersion))
                {
                    moduleProductVersion = moduleConfig.ProductVersion;
                }
                
                // Modules are patched one at a time in validModules order, and each call awaits
                // completion before the next module starts.
                var moduleResult = await ApplyModulePatchAsync(
                    module,
                    manifest,
                    files,
                    progress,
                    _cancellationSource.Token,
                    moduleProductVersion);

                // Set on every module that reached the patcher, whether it succeeded or not.
                // Modules skipped after a failure get false below.
                moduleResult.WasPatched = true; // This module was actually processed by the patcher
                result.ModuleResults.Add(moduleResult);

                // The first failed module ends the loop, and the method returns from inside this
                // block, so no later module is attempted.
                if (!moduleResult.IsSuccess)
                {
                    _logger.LogError("Module patch failed: {Module}", module.Name);
                    _patchLogger.LogError(new Exception(moduleResult.StatusMessage), $"Module patch failed: {module.Name}");
                    progress?.Report($"MODULE_PATCH_FAILED:{module.Name}");
                    
                    // Mark current module as failed
                    moduleResult.Status = ModuleStatus.PatchFailed;
                    
                    // Mark remaining modules as skipped (not attempted)
                    var currentIndex = validModules.IndexOf(module);
                    // Example: with modules A, B and C where B fails, IndexOf gives 1 and Skip(2)
                    // yields only C. ModuleResults then holds A as processed, B as PatchFailed and
                    // C as Skipped.
                    var remainingModules = validModules.Skip(currentIndex + 1).ToList();
                    foreach (var skippedModule in remainingModules)
                    {
                        var skippedResult = new ModulePatchResult
                        {
                            ModuleName = skippedModule.Name,
                            IsSuccess = false,
                            WasPatched = false,
                            Status = ModuleStatus.Skipped,
                            StatusMessage = $"Skipped - not attempted because {module.Name} failed",
                            StartTime = DateTime.UtcNow,
                            EndTime = DateTime.UtcNow
                        };
                        result.ModuleResults.Add(skippedResult);
                        _patchLogger.LogInfo("Module {0} was not attempted (skipped due to {1} failure)", 
                            skippedModule.Name, module.Name);
                    }

                    // Automatically rollback ALL modules if ANY module fails
                    if (backupInfo != null)
                    {
                        _patchLogger.LogInfo("Module patch failed - automatically rolling back ALL modules");
                        if (patchedModules.Count > 0)
                        {
                            _patchLogger.LogInfo("This will revert {0} successfully patched module(s): {1}", 
                                patchedModules.Count, string.Join(", ", patchedModules));
                        }

                        // The rollback covers every validated module, not just those in
                        // patchedModules. The current ModuleResults are passed along with them.
                        var rollbackResult = await RollbackChangesAsync(
                            backupInfo,
                            validModules,
                            result.ModuleResults,
                            progress);

                        result.RollbackResult = rollbackResult;
                        result.IsSuccess = false;
                        
                        // Build detailed message based on rollback results
                        var rollbackSummary = BuildRollbackSummary(result.ModuleResults, rollbackResult);
                        
                        // The message has three tiers: full success, files restored with some
                        // services still stopped (named from ServicesFailedToStart), or a failed
                        // rollback summarised by BuildRollbackSummary.
                        if (rollbackResult.IsFullySuccessful)
                        {
                            result.Message = $"Patch failed for module '{module.Name}'. Rollback completed successfully - all files restored and services restarted.";
                        }
                        else if (rollbackResult.FilesRestoreSuccess)
                        {
                            var failedServices = string.Join(", ", rollbackResult.ServicesFailedToStart);
                            result.Message = $"Patch failed for module '{module.Name}'. Files restored successfully but unable to start service(s): {failedServices}. Please start these services manually.";
                        }
                        else
                        {
                            // CommonApplicationData is the machine-wide application data folder,
                            // so the message points to a shared log path rather than a per-user
                            // one.
                            var logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                                "VelriroPatchManager", "Logs", "PatchLogs");
                            result.Message = $"Patch failed for module '{module.Name}' and rollback also failed. {rollbackSummary}. See log for details at: {logsPath}";
                        }
                    }
                    else
                    {
                        // No backup was created - cannot rollback, but the stopped services start again
                        progress?.Report("Patch failed - no rollback available (backup was not enabled)");
                        _patchLogger.LogWarning("Patch failed but no backup was created - cannot rollback changes");
                        // Without a backup, the services stopped in step 3 are started again here.
                        // Files already patched in earlier modules are left as they are.
                        await RestartStoppedServicesAsync(stoppedServices, progress);
                        result.IsSuccess = false;
                        result.Message = $"Patch failed for module {module.Name}. No rollback was performed because backup was not enabled. " +
                            (patchedModules.Count > 0 ? $"Successfully patched modules ({string.Join(", ", patchedModules)}) remain intact." : "");
                    }

                    result.EndTime = DateTime.UtcNow;
                    _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                    return result;
                }

                patchedModules.Add(module.Name);
                moduleResult.Status = ModuleStatus.PatchedSuccessfully;
                _patchLogger.LogInfo("Module {0} patched successfully", module.Name);
            }

            _patchLogger.LogInfo("All {0} modules patched successfully", validModules.Count);
            progress?.Report("All modules patched successfully");

            // Step 7: Start all services after successful patching
            // If service start fails, automatically rollback ALL modules
            _patchLogger.LogInfo("STEP 7: STARTING ALL SERVICES AFTER PATCHING...");
            // Only ServiceControlException is handled here. Any other exception from the service
            // start falls through to the outer catch and RecoverAfterFailureAsync.
            try
            {
                await StartAllServicesForModulesAsync(
                    stoppedServices,
                    progress);
            }
            catch (ServiceControlException serviceEx)
            {
                _patchLogger.LogError(serviceEx, "Service start failed after all retries - initiating rollback");
                progress?.Report($"SERVICE_START_FAILED: Service '{serviceEx.ServiceName}' failed to start");
                progress?.Report($"Service '{serviceEx.ServiceName}' failed to start - performing rollback of all modules...");

                // Automatically rollback ALL modules if service start fails
                if (backupInfo != null)
                {
                    // Every module is rolled back even though all of them patched successfully,
                    // because the failure happened after the whole set was applied.
                    _patchLogger.LogInfo("Service start failure - automatically rolling back ALL {0} module(s): {1}", 
                        validModules.Count, string.Join(", ", validModules.Select(m => m.Name)));

                    var rollbackResult = await RollbackChangesAsync(
                        backupInfo,
                        validModules,
                        result.ModuleResults,
                        progress);

                    result.RollbackResult = rollbackResult;
                    
                    // Update all module results to mark them as rolled back
                    foreach (var moduleResult in result.ModuleResults)
                    {
                        // Every result entry gets the same status from the rollback outcome. Full
                        // success gives RolledBackSuccessfully, files restored only gives
                        // RolledBackWithWarning, and anything else gives RollbackFailed.
                        moduleResult.WasRolledBack = true;
                        
                        if (rollbackResult.IsFullySuccessful)
                        {
                            moduleResult.Status = ModuleStatus.RolledBackSuccessfully;
                        }
                        else if (rollbackResult.FilesRestoreSuccess)
                        {
                            moduleResult.Status = ModuleStatus.RolledBackWithWarning;
                        }
                        else
                        {
                            moduleResult.Status = ModuleStatus.RollbackFailed;
                        }
                    }

                    result.IsSuccess = false;

                    // Build detailed message based on rollback results
                    var rollbackSummary = BuildRollbackSummary(result.ModuleResults, rollbackResult);

                    if (rollbackResult.IsFullySuccessful)
                    {
                        result.Message = $"Service '{serviceEx.ServiceName}' failed to start. Rollback completed successfully - all files restored and services restarted.";
                    }
                    else if (rollbackResult.FilesRestoreSuccess)
                    {
                        var failedServices = string.Join(", ", rollbackResult.ServicesFailedToStart);
                        result.Message = $"Service '{serviceEx.ServiceName}' failed to start. Files restored successfully but unable to start service(s): {failedServices}. Please start these services manually.";
                    }
                    else
                    {
                        result.Message = $"Service '{serviceEx.ServiceName}' failed to start and rollback failed. {rollbackSummary}";
                    }
                    
                    result.EndTime = DateTime.UtcNow;
                    _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                    return result;
                }
                else
                {
                    // No backup was created - cannot rollback
                    result.IsSuccess = false;
                    // No service restart is attempted in this branch, so the message asks for a
                    // manual start.
                    result.Message = $"Patch files applied but service '{serviceEx.ServiceName}' failed to start. No backup available - cannot rollback changes. Please start the service manually.";
                    result.EndTime = DateTime.UtcNow;
                    _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                    return result;
                }
            }

            // Success is recorded before the registry and utility steps. Their failures only log
            // warnings, but an exception thrown from them still reaches the outer catch and marks
            // the run failed.
            result.IsSuccess = true;
            result.Message = $"Patch applied successfully to all modules.";
            _logger.LogInformation("Patch application completed successfully");

            // Step 8: Update registry versions for all successfully patched modules
            _patchLogger.LogInfo("Updating registry versions for all successfully patched modules...");
            progress?.Report("Updating module versions in registry...");
            
            foreach (var module in validModules)
            {
                // Get product version from config - look up by module name (e.g., "ADLogger", not "ADLoader")
                // The key in TargetProducts.Modules is the module name, not the process name
                string? moduleProductVersion = null;
                if (config.TargetProducts.Modules.TryGetValue(module.Name, out var modConfig) && 
                    !string.IsNullOrWhiteSpace(modConfig.ProductVersion))
                {
                    moduleProductVersion = modConfig.ProductVersion;
                }
                
                // Modules without a configured ProductVersion keep their existing registry value.
                if (!string.IsNullOrWhiteSpace(moduleProductVersion))
                {
                    _patchLogger.LogInfo("Updating registry version for module: {0}", module.Name);
                    var registryUpdated = _registryManager.UpdateModuleVersionInRegistry(
                        module.Name,
                        moduleProductVersion);

                    if (registryUpdated)
                    {
                        _patchLogger.LogInfo("Successfully updated registry version for module {0} to {1}", 
                            module.Name, moduleProductVersion);
                    }
                    else
                    {
                        // A false return only logs a warning. The patch result stays successful.
                        _patchLogger.LogWarning("Failed to update registry version for module {0} - patch was successful but version in Control Panel may not reflect the change",
                            module.Name);
                    }
                }
            }

            // Step 8b: Update Tool Suite version in Control Panel if configured
            if (config.TargetProducts.SuiteRegistryConfig != null)
            {
                _patchLogger.LogInfo("Updating Tool Suite version in Control Panel...");
                progress?.Report("Updating Tool Suite version in registry...");
                
                // Runs only when the configuration carries a suite registry section, and writes
                // the package-level ProductVersion rather than any module's version.
                var suiteUpdated = _registryManager.UpdateSuiteVersionInRegistry(
                    config.TargetProducts.SuiteRegistryConfig,
                    config.TargetProducts.ProductVersion);

                if (suiteUpdated)
                {
                    _patchLogger.LogInfo("Tool Suite version updated successfully to {0}", 
                        config.TargetProducts.ProductVersion);
                }
                else
                {
                    _patchLogger.LogWarning("Failed to update Tool Suite version in registry - patch was successful but version in Control Panel may not reflect the change");
                }
            }

            // Step 8c: Update OutsideX64 DisplayVersion if OutsideX64 or EmailProcessor was patched
            var outsideX64ModulesPatched = patchedModules.Intersect(Velriro.PatchManager.Shared.Constants.Modules.OutsideX64Modules, StringComparer.OrdinalIgnoreCase).ToList();
            // The intersection ignores case, so a patched module name matches the shared
            // OutsideX64 module list whatever its casing. An empty result skips this step.
            if (outsideX64ModulesPatched.Count > 0)
            {
                _patchLogger.LogInfo("Updating OutsideX64 DisplayVersion (triggered by: {0})...", 
                    string.Join(", ", outsideX64ModulesPatched));
                progress?.Report("Updating OutsideX64 version in registry...");
                
                // Hardcoded DisplayVersion for outsideX64
                const string outsideX64Version = "8.5.6.0";
                
                // The DisplayVersion written here is the fixed string declared above. It does not
                // come from the patch configuration.
                var outsideX64Updated = _registryManager.UpdateOutsideX64DisplayVersion(outsideX64Version);

                if (outsideX64Updated)
                {
                    _patchLogger.LogInfo("OutsideX64 DisplayVersion updated successfully to {0}", outsideX64Version);
                }
                else
                {
                    _patchLogger.LogWarning("Failed to update OutsideX64 DisplayVersion - patch was successful but version in Control Panel may not reflect the change for OutsideX64");
                }
            }

            // Step 9: Deploy rollback utility to backup directory (if backup was created)
            if (backupInfo != null)
            {
                _patchLogger.LogInfo("Deploying rollback utility to backup directory...");
                progress?.Report("Deploying rollback utility...");
                
                try
                {
                    // Runs only when a backup exists, since the utility is placed inside that
                    // backup directory.
                    await DeployRollbackUtilityAsync(backupInfo.BackupLocation);
                    _patchLogger.LogInfo("Rollback utility deployed successfully to: {0}", backupInfo.BackupLocation);
                    _patchLogger.LogInfo("Users can rollback this patch by running HotfixRollback.exe from the backup directory");
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, so a deployment failure leaves IsSuccess true.
                    _patchLogger.LogWarning("Failed to deploy rollback utility - patch was successful but rollback utility may not be available. Error: {0}", ex.Message);
                    // Don't fail the entire operation - patch was successful, just rollback utility deployment failed
                }
            }

            // Step 10: Finalize
            progress?.Report("Finalizing installation...");
            
            // Log and report skipped files summary
            lock (_skippedFilesLock)
            {
                // The summary lists each entry recorded in _skippedFiles, as warnings only.
                // Skipped files do not change the result.
                if (_skippedFiles.Count > 0)
                {
                    _patchLogger.LogWarning("SKIPPED FILES SUMMARY");
                    _patchLogger.LogWarning("Total files skipped due to locks: {0}", _skippedFiles.Count);
                    foreach (var file in _skippedFiles)
                    {
                        _patchLogger.LogWarning("  - {0}", file);
                    }
                    _patchLogger.LogWarning("Note: Skipped files (typically fonts) will not be updated. This is expected and safe.");
                }
            }
            
            // The summary report is written to the patch log just before the completion entry.
            var summaryReport = await _patchLogger.GenerateSummaryReport();
            _patchLogger.LogInfo("Patch Summary:\n{0}", summaryReport);
            result.EndTime = DateTime.UtcNow;
            _patchLogger.LogPatchComplete(true, DateTime.UtcNow - result.StartTime, result);

            return result;
        }
        catch (Exception ex)
        {
            // Reached by any exception that the steps above did not handle, including those from
            // extraction, backup creation and registry updates.
            _logger.LogError(ex, "Patch application failed");
            _patchLogger.LogError(ex, "Patch application failed - Unhandled exception");
            
            result.IsSuccess = false;
            result.Message = $"Patch application failed: {ex.Message}";
            result.Errors.Add(new PatchError
            {
                ErrorCode = "PATCH_APPLICATION_FAILED",
                Message = ex.Message,
                ExceptionDetails = ex.ToString()
            });
            // Gets the recovery state exactly as far as the run got. Any of backupInfo,
            // validModules and stoppedServices may still be null here.
            await RecoverAfterFailureAsync(result, backupInfo, validModules, stoppedServices, progress);
            
            // Log failure and summary
            result.EndTime = DateTime.UtcNow;
            _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
            
            return result;
        }
        finally
        {
            // Runs after every return above, so EndTime is set once more here and the Duration
            // logged next reflects the very end of the method.
            result.EndTime = DateTime.UtcNow;
            _logger.LogInformation("Patch process completed in {Duration}", result.Duration);
            _patchLogger.LogInfo("PATCH PROCESS COMPLETED");
            _patchLogger.LogInfo("Log file available at: {0}", _patchLogger.LogFilePath);
        }
    }

    /// <summary>
    /// Extracts and validates patch package contents from patch data
    /// </summary>
    private async Task<(PatchConfiguration config, PatchManifest manifest, Dictionary<string, byte[]> files)> ExtractPatchAsync(
        byte[] patchData)
    {
        _logger.LogInformation("Extracting patch archive");
        // Size is shown both raw and in megabytes. For example, 5,242,880 bytes divided by
        // 1,048,576 gives 5.00 MB.
        _patchLogger.LogInfo("Patch data size: {0} bytes ({1:F2} MB)", patchData.Length, patchData.Length / (1024.0 * 1024.0));

        using var stream = new MemoryStream(patchData);
        // The whole package is read from memory, and the archive and stream are disposed when the
        // method returns.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        // Extract and parse configuration
        var configEntry = archive.GetEntry("patch-config.json") 
            ?? throw new InvalidOperationException("Patch configuration not found");
        PatchConfiguration config;
        using (var configStream = configEntry.Open())
        using (var reader = new StreamReader(configStream))
        {
            var json = await reader.ReadToEndAsync();
            // The config must be named exactly "patch-config.json" at the archive root. A null
            // deserialisation result is turned into InvalidOperationException.
            var deserializedConfig = JsonSerializer.Deserialize<PatchConfiguration>(json, JsonDefaults.ReadOptions);
            config = deserializedConfig ?? throw new InvalidOperationException("Invalid patch configuration");
        }

        // Extract and parse manifest
        var manifestEntry = archive.GetEntry("patch-manifest.xml")
            ?? throw new InvalidOperationException("Patch manifest not found");
        PatchManifest manifest;
        using (var manifestStream = manifestEntry.Open())
        {
            // The manifest is read with XmlSerializer, so its XML has to match the PatchManifest
            // type's serialisation shape.
            var serializer = new XmlSerializer(typeof(PatchManifest));
            var deserializedManifest = serializer.Deserialize(manifestStream) as PatchManifest;
            manifest = deserializedManifest ?? throw new InvalidOperationException("Invalid patch manifest");
        }

        // Extract all files
        var files = new Dictionary<string, byte[]>();
        foreach (var entry in archive.Entries)
        {
            // Only entries under the "files/" prefix are kept, matched case-sensitively with
            // forward slashes. Directory entries have an empty Name and are skipped.
            if (entry.FullName.StartsWith("files/") && !string.IsNullOrEmpty(entry.Name)) // Skip directory entries
            {
                using var fileStream = entry.Open();
                using var memoryStream = new MemoryStream();
                await fileStream.CopyToAsync(memoryStream);
                // Each file is held fully in memory. The key keeps the full archive path,
                // including the "files/" prefix.
                files[entry.FullName] = memoryStream.ToArray();
            }
        }

        _logger.LogInformation("Extracted {FileCount} patch files", files.Count);
        _patchLogger.LogInfo("Patch extraction completed - Config: Valid, Manifest: Valid, Files: {0}", files.Count);
        
        // Log manifest details
        _patchLogger.LogInfo("Patch Manifest Details:");
        foreach (var modulePatch in manifest.Modules)
        {
            // Any missing Operations or list counts as zero, so a module with no operations logs 0
            // for add, modify and delete.
            var addCount = modulePatch.Operations?.AddFiles?.Count ?? 0;
            var modifyCount = modulePatch.Operations?.ModifyFiles?.Count ?? 0;
            var deleteCount = modulePatch.Operations?.DeleteFiles?.Count ?? 0;
            _patchLogger.LogInfo("  - Module {0}: Add {1}, Modify {2}, Delete {3} files",
                modulePatch.Name, addCount, modifyCount, deleteCount);
        }

        // The returned tuple is the only output. The archive itself is not kept beyond this
        // method.
        return (config, manifest, files);
    }
}
