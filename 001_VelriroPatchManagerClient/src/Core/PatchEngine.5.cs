/*
 * Applies a patch whose data comes from an embedded zip stream. The JSON configuration and the XML
 * manifest are read from the archive, and the listed modules are checked against what is
 * installed. The engine then records current versions, stops services, ends processes and can back
 * up files before patching the modules one at a time. The first module that fails stops the run
 * and, if a backup exists, rolls back every module. After a successful run the services are
 * started again, registry versions are updated and a summary is logged. The engine uses the shared
 * _registryManager, _patchLogger, _hashCache, _cancellationSource and lock-guarded _skippedFiles.
 * RecoverAfterFailureAsync and RestartStoppedServicesAsync make sure no exception leaves the
 * products stopped.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Serialization;
using static Velriro.PatchManager.Shared.Constants;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;
namespace Velriro.PatchManager.Client.Core;

public sealed partial class PatchEngine : IDisposable
{
    /// <summary>
    /// Applies patch by streaming data from embedded resource instead of loading into memory.
    /// </summary>
    /// <param name="createBackup">Whether to create a backup before applying the patch</param>
    /// <returns>PatchResult containing the results of the patch operation</returns>
    public async Task<PatchResult> ApplyPatchStreamingAsync(
        bool createBackup = true,
        string backupLocation = null,
        IProgress<PatchProgress> progress = null)
    {
        // StartTime is set before anything else, so every return path measures its duration from
        // here, including the early return on a missing stream.
        PatchResult result = new()
        {
            StartTime = DateTime.UtcNow
        };

        // A null stream returns a failed result at once. This happens before either try block, so
        // nothing has been stopped or changed and there is nothing to dispose.
        var patchStream = EmbeddedDataLoader.OpenPatchDataStream(_logger);
        if (patchStream == null)
        {
            result.IsSuccess = false;
            result.Message = "Failed to open embedded patch data";
            result.EndTime = DateTime.UtcNow;
            return result;
        }

        // Declared outside the try blocks so that the catch blocks can still roll back, or start
        // the services that were stopped, after a failure that no path below handled.
        List<ModuleInfo> validModules = null;
        // Stays null when a failure comes before the stop step, and is passed unchanged to the
        // recovery helpers.
        List<string> stoppedServices = null;
        // Is non-null only after a backup has been created. Every failure path tests it to choose
        // between a full rollback and simply starting the stopped services again.
        BackupInfo backupInfo = null;

        // The outer try exists so that its finally disposes the stream after the inner finally has
        // recorded the end time and written the closing log lines.
        try
        {
            try
            {
                _patchLogger.LogInfo("PATCH PROCESS STARTED (Streaming Mode)");
                // Bytes are divided by 1024 twice for the MB figure. For example, 5,242,880 bytes
                // is logged as 5.00 MB.
                _patchLogger.LogInfo("Patch stream size: {0:N0} bytes ({1:F2} MB)", 
                    patchStream.Length, patchStream.Length / 1024.0 / 1024.0);

                // Because leaveOpen is false, disposing the archive also disposes patchStream. The
                // outer finally disposes it again, which still matters if this constructor throws
                // before the archive owns the stream.
                using var archive = new ZipArchive(patchStream, ZipArchiveMode.Read, leaveOpen: false);

                // Load configuration
                progress?.Report(PatchProgress.Create("Loading patch configuration...", 5));

                // A missing or null configuration throws InvalidOperationException. The general
                // catch handles it while backupInfo and stoppedServices are still null, so
                // recovery only passes null to the restart helper.
                var config = await LoadConfigurationFromArchiveAsync(archive);

                // The manifest is read from the same archive and fails the same way. Its module
                // list decides which modules are considered and in what order.
                var manifest = await LoadManifestFromArchiveAsync(archive);

                _patchLogger.LogPatchStart(config, backupLocation);

                // Validate modules
                progress?.Report(PatchProgress.Create("Validating modules...", 10));
                // This also pushes the registry configurations from the config to
                // _registryManager. The list it returns, in manifest order, drives every later
                // step.
                validModules = await ValidateModulesStreamingAsync(config, manifest);
                // With no valid module, the method returns before any service is stopped or file
                // is touched, so no recovery is needed. The inner finally still overwrites
                // EndTime.
                if (validModules.Count == 0)
                {
                    result.IsSuccess = false;
                    result.Message = "No valid modules found for patching";
                    result.Errors.Add(new PatchError { ErrorCode = ErrorCodes.ModuleNotFound, Message = result.Message });
                    result.EndTime = DateTime.UtcNow;
                    _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                    return result;
                }

                // Capture current versions BEFORE any changes (for rollback capability)
                progress?.Report(PatchProgress.Create("Capturing current versions...", 15));
                _patchLogger.LogInfo("Capturing current module versions for rollback capability...");
                // The dictionary is used only when a backup is created, where it becomes the
                // rollback data saved in the backup manifest.
                var previousVersions = await CaptureCurrentVersionsAsync(validModules, config);
                _patchLogger.LogInfo("Captured {0} version entries for rollback", previousVersions.Count);

                // Stop all module services and terminate processes before patching
                progress?.Report(PatchProgress.Create("Stopping all services...", 20));
                _patchLogger.LogInfo("STEP 3: STOPPING ALL SERVICES BEFORE PATCHING...");
                // The returned names are the only services that are started again later. The
                // Progress<string> wrapper republishes each message at 20 percent; Progress<T>
                // posts callbacks through the synchronization context captured when it is
                // constructed.
                stoppedServices = await StopAllServicesForModulesAsync(validModules,
                    new Progress<string>(msg => progress?.Report(PatchProgress.Create(msg, 20))));

                progress?.Report(PatchProgress.Create("Terminating processes...", 25));
                _patchLogger.LogInfo("STEP 4: TERMINATING ALL PROCESSES BEFORE PATCHING...");
                // Processes are ended after the services have been stopped and before any backup
                // or file change.
                await TerminateAllProcessesForModulesAsync(validModules,
                    new Progress<string>(msg => progress?.Report(PatchProgress.Create(msg, 25))));

                // Create backup if requested
                if (createBackup)
                {
                    progress?.Report(PatchProgress.Create("Creating backup...", 27));
                    _patchLogger.LogInfo("STEP 5: CREATING BACKUP OF EXISTING FILES AND DIRECTORIES...");
                    // The backup is taken after services and processes are down and before any
                    // module is patched, so it holds the files as they were before the patch.
                    backupInfo = await CreateStreamingBackupAsync(validModules, manifest, config, backupLocation);

                    // Add rollback information to backup manifest
                    backupInfo.PreviousModuleVersions = previousVersions;
                    backupInfo.PatchConfiguration = config;
                    // Only when previousVersions holds a "__SUITE__" entry is that value copied
                    // into PreviousSuiteVersion; otherwise the property keeps whatever value it
                    // had.
                    if (previousVersions.TryGetValue("__SUITE__", out var prevVersion))
                    {
                        backupInfo.PreviousSuiteVersion = prevVersion;
                    }
                    // The manifest is saved after the versions and configuration are attached, so
                    // the saved copy carries the rollback data.
                    await _backupManager.SaveBackupManifestAsync(backupInfo);
                    _patchLogger.LogInfo("Saved rollback information to backup manifest");

                    // Only the backup branch fills result.BackupInfo; when the user opts out, it
                    // keeps whatever value it had.
                    result.BackupInfo = backupInfo;
                    _patchLogger.LogBackupCreated(backupInfo.BackupLocation, backupInfo.BackedUpFiles.Count,
                        backupInfo.TotalSize);
                }
                else
                {
                    _patchLogger.LogInfo("STEP 5: BACKUP SKIPPED (User opted out of backup creation)");
                    progress?.Report(PatchProgress.Create("Backup skipped as per user preference...", 27));
                }

                var patchedModules = new List<string>();
                // Computed once; the loop uses it both for the progress arithmetic and for the
                // "(i/n)" label.
                var totalModules = validModules.Count;

                for (var i = 0; i < validModules.Count; i++)
                {
                    var module = validModules[i];
                    // This uses integer arithmetic with i*60 computed first. With 4 modules, i =
                    // 0..3 gives 30, 45, 60 and 75. With 7 modules and i = 1, it gives 30 + 60/7 =
                    // 38.
                    var progressBase = 30 + (i * 60 / totalModules);
                    progress?.Report(new PatchProgress($"Patching {module.Name} ({i+1}/{totalModules})...", progressBase, null, null, module.Name, null));

                    // Get product version from config for this module
                    string productVersion = null;
                    // productVersion stays null when the module is missing from the configuration
                    // or its ProductVersion is blank, and the module patch receives that null.
                    if (config.TargetProducts.Modules.TryGetValue(module.Name, out var moduleConfig) &&
                        !string.IsNullOrWhiteSpace(moduleConfig.ProductVersion))
                    {
                        productVersion = moduleConfig.ProductVersion;
                    }

                    // The shared cancellation token is passed in. A cancellation raised inside
                    // surfaces as OperationCanceledException and is handled by the catch further
                    // down.
                    var moduleResult = await ApplyModulePatchStreamingAsync(
                        module,
                        manifest,
                        archive,
                        progress,
                        _cancellationSource.Token,
                        productVersion);
                    // This is set even when the module failed, because it marks that patching was
                    // attempted rather than that it succeeded.
                    moduleResult.WasPatched = true; // Module patching was attempted
                    result.ModuleResults.Add(moduleResult);

                    // FAIL FAST: If any module patch fails, stop immediately and initiate rollback
                    // This prevents applying patches to multiple products when one fails
                    if (!moduleResult.IsSuccess)
                    {
                        // The failure is written both to the framework logger and to the patch
                        // log, where the status message is wrapped in an Exception.
                        _logger.LogError("Module patch failed: {Module}", module.Name);
                        _patchLogger.LogError(new Exception(moduleResult.StatusMessage), $"Module patch failed: {module.Name}");

                        // Report module-specific failure to GUI for module call-out
                        progress?.Report(PatchProgress.Create($"MODULE_PATCH_FAILED:{module.Name}", progressBase));

                        // Mark the failed module
                        moduleResult.Status = ModuleStatus.PatchFailed;

                        // Mark all remaining modules as skipped (not attempted)
                        // This prevents incorrect statuses like "No Update Needed" when a module failure stops the patch
                        var failedModuleIndex = validModules.IndexOf(module);
                        // IndexOf returns the first matching entry, which is i when each module is
                        // listed once. The modules after it get Skipped results instead of being
                        // left without one.
                        var remainingModules = validModules.Skip(failedModuleIndex + 1).ToList();
                        foreach (var remainingModule in remainingModules)
                        {
                            // A skipped result has identical start and end times, because no work
                            // was done for that module.
                            var skippedResult = new ModulePatchResult
                            {
                                ModuleName = remainingModule.Name,
                                IsSuccess = false,
                                WasPatched = false,
                                Status = ModuleStatus.Skipped,
                                StatusMessage = $"Skipped - not attempted because {module.Name} failed",
                                StartTime = DateTime.UtcNow,
                                EndTime = DateTime.UtcNow
                            };
                            // Skipped results are added after the failed module's own result, so
                            // ModuleResults stays in manifest order up to the end of the list.
                            result.ModuleResults.Add(skippedResult);
                            _patchLogger.LogInfo("Module {0} was not attempted (skipped due to {1} failure)", 
                                remainingModule.Name, module.Name);
                        }

                        progress?.Report(PatchProgress.Create("Patch failed - performing rollback of all modules...", 95));

                        // Log which modules were successfully patched before this failure
                        _patchLogger.LogInfo("Module patch failed - automatically rolling back ALL modules");
                        // patchedModules holds only the modules that succeeded before this one, so
                        // the list logged here is what the rollback will revert.
                        if (patchedModules.Count > 0)
                        {
                            _patchLogger.LogInfo("This will revert {0} successfully patched module(s): {1}", 
                                patchedModules.Count, string.Join(", ", patchedModules));
                        }

                        // If no backup was created, we cannot rollback - warn the user
                        if (backupInfo == null)
                        {
                            // Without a backup, a failure leaves every module patched so far in
                            // its new state. The services stopped earlier are started again.
                            _patchLogger.LogWarning("No backup available (backup was skipped) - cannot roll back changes");
                            // Without a backup, only the services are restarted. Any
                            // ServiceControlException is logged inside the helper, so this return
                            // path does not throw.
                            await RestartStoppedServicesAsync(stoppedServices, null);
                            result.IsSuccess = false;
                            result.Message = $"Patch failed for module {module.Name}. No backup was created, so changes could not be rolled back.";
                            result.EndTime = DateTime.UtcNow;
                            _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                            return result;
                        }

                        // Perform automatic rollback of ALL modules (not just the failed one)
                        var rollbackProgress = new Progress<string>(msg =>
                        {
                            progress?.Report(PatchProgress.Create(msg, 95));
                        });

                        // The rollback receives all valid modules, including those never
                        // attempted, together with the result list that was built so far.
                        var rollbackResult = await RollbackChangesAsync(backupInfo, validModules, result.ModuleResults, rollbackProgress);
                        // Setting RollbackResult here also stops RecoverAfterFailureAsync from
                        // rolling back a second time if a later step throws.
                        result.RollbackResult = rollbackResult;

                        progress?.Report(PatchProgress.Create("Patch failed - rollback completed", 100));

                        result.IsSuccess = false;

                        // Build informative message about what happened
                        var rollbackSummary = BuildRollbackSummary(result.ModuleResults, rollbackResult);

                        // Three outcomes are possible: a full success, files restored but services
                        // with problems, or a failed file restore. Each message embeds the summary
                        // built from the module results.
                        if (rollbackResult.IsFullySuccessful)
                        {
                            result.Message = $"Patch failed for module {module.Name}. All changes have been rolled back successfully. {rollbackSummary}";
                        }
                        else if (rollbackResult.FilesRestoreSuccess)
                        {
                            result.Message = $"Patch failed for module {module.Name}. Files restored but some services need attention. {rollbackSummary}";
                        }
                        else
                        {
                            // The log folder in the message is derived from the machine's
                            // CommonApplicationData folder, so it matches the local machine
                            // layout.
                            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "VelriroPatchManager", "Logs", "PatchLogs");
                            result.Message = $"WARNING: Patch failed for module {module.Name} AND rollback failed. {rollbackSummary} See log for details. Log location: {logPath}";
                        }

                        result.EndTime = DateTime.UtcNow;
                        _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                        return result;
                    }

                    // Track successfully patched module
                    patchedModules.Add(module.Name);
                }

                // Start all services AFTER successful patching
                progress?.Report(PatchProgress.Create("Starting all services...", 92));
                _patchLogger.LogInfo("STEP 7: STARTING ALL SERVICES AFTER PATCHING...");

                try
                {
                    // Only services that were recorded as stopped are started. A
                    // ServiceControlException leads to a rollback below; any other exception goes
                    // to the general catch.
                    await StartAllServicesForModulesAsync(stoppedServices,
                        new Progress<string>(msg => progress?.Report(PatchProgress.Create(msg, 92))));
                }
                catch (ServiceControlException serviceEx)
                {
                    _patchLogger.LogError(serviceEx, "Service start failed after all retries - initiating rollback");
                    // The error code is recorded before any rollback, so it is kept whichever
                    // branch follows.
                    result.Errors.Add(new PatchError { ErrorCode = ErrorCodes.ServiceControlFailed, Message = serviceEx.Message });

                    // Report service-specific failure to GUI
                    progress?.Report(PatchProgress.Create($"SERVICE_START_FAILED: Service '{serviceEx.ServiceName}' failed to start", 92));
                    // Two reports are sent: the tagged SERVICE_START_FAILED message, then a
                    // readable one at 93 percent.
                    progress?.Report(PatchProgress.Create($"Service '{serviceEx.ServiceName}' failed to start - performing rollback...", 93));

                    // If we have a backup, rollback ALL modules
                    if (backupInfo != null)
                    {
                        // Every valid module is listed, because all of them were patched once the
                        // loop finished.
                        _patchLogger.LogInfo("Service start failure - automatically rolling back ALL {0} module(s): {1}", 
                            validModules.Count, string.Join(", ", validModules.Select(m => m.Name)));

                        var rollbackProgress = new Progress<string>(msg =>
                        {
                            progress?.Report(PatchProgress.Create(msg, 95));
                        });

                        // The same rollback call as in the module-failure path, here reached after
                        // every module was patched successfully.
                        var rollbackResult = await RollbackChangesAsync(backupInfo, validModules, result.ModuleResults, rollbackProgress);
                        result.RollbackResult = rollbackResult;

                        // Mark ALL modules as rolled back when service start fails
                        foreach (var moduleResult in result.ModuleResults)
                        {
                            // Set WasRolledBack for modules in the backup (they were all rolled back)
                            moduleResult.WasRolledBack = true;
                            
                            // Set module status based on rollback result
                            if (rollbackResult.IsFullySuccessful)
                            {
                                // Each result is marked from the same three-way test used for the
                                // message below, so statuses and message agree. For example, files
                                // restored but services failing gives RolledBackWithWarning.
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

                        // Build informative message about what happened
                        var rollbackSummary = BuildRollbackSummary(result.ModuleResults, rollbackResult);

                        if (rollbackResult.IsFullySuccessful)
                        {
                            result.Message = $"Service '{serviceEx.ServiceName}' failed to start. Rollback completed successfully - all files restored and services restarted.";
                        }
                        else if (rollbackResult.FilesRestoreSuccess)
                        {
                            // This names the services that the rollback could not start, so the
                            // user knows which ones to start by hand.
                            var failedServiceNames = string.Join(", ", rollbackResult.ServicesFailedToStart);
                            result.Message = $"Service '{serviceEx.ServiceName}' failed to start. Files restored successfully but unable to start service(s): {failedServiceNames}. Please start these services manually.";
                        }
                        else
                        {
                            result.Message = $"Service '{serviceEx.ServiceName}' failed to start and rollback failed. {rollbackSummary}";
                        }

                        progress?.Report(PatchProgress.Create("Rollback completed due to service start failure", 100));
                        result.EndTime = DateTime.UtcNow;
                        _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                        return result;
                    }

                    // No backup available - cannot rollback
                    result.IsSuccess = false;
                    // Without a backup the new files stay in place and the run is reported as
                    // failed, telling the user to start the service manually.
                    result.Message = $"Patch files applied but service '{serviceEx.ServiceName}' failed to start. " +
                                    $"No backup available - cannot rollback changes. Please start the service manually.";

                    progress?.Report(PatchProgress.Create("Service start failed - no backup for rollback", 100));

                    result.EndTime = DateTime.UtcNow;
                    _patchLogger.LogPatchComplete(false, DateTime.UtcNow - result.StartTime, result);
                    return result;
                }

                // Finalize
                progress?.Report(PatchProgress.Create("Finalizing patch...", 95));
                // Clear hash cache after successful patch
                _hashCache.Clear();

                // Success is set before the registry updates. A failed registry write only logs a
                // warning and never turns the result into a failure.
                result.IsSuccess = true;
                result.Message = "Patch applied successfully to all modules";

                // Update module versions in the registry to reflect the newly installed versions
                _patchLogger.LogInfo("Updating registry versions for all successfully patched modules...");
                progress?.Report(PatchProgress.Create("Updating module versions in registry...", 96));

                foreach (var module in validModules)
                {
                    // Get the product version for this module from the patch configuration
                    string productVersion = null;
                    // The same lookup as in the patch loop. Modules without a non-blank
                    // ProductVersion are left unchanged in the registry.
                    if (config.TargetProducts.Modules.TryGetValue(module.Name, out var registryModuleConfig) &&
                        !string.IsNullOrWhiteSpace(registryModuleConfig.ProductVersion))
                    {
                        productVersion = registryModuleConfig.ProductVersion;
                    }

                    if (!string.IsNullOrWhiteSpace(productVersion))
                    {
                        _patchLogger.LogInfo("Updating registry version for module: {0}", module.Name);
                        // The call returns a bool rather than throwing, and the two branches below
                        // only decide which log line is written.
                        var registryUpdated = _registryManager.UpdateModuleVersionInRegistry(module.Name, productVersion);

                        if (registryUpdated)
                        {
                            _patchLogger.LogInfo("Successfully updated registry version for module {0} to {1}",
                                module.Name, productVersion);
                        }
                        else
                        {
                            _patchLogger.LogWarning("Failed to update registry version for module {0} - patch was successful but version in Control Panel may not reflect the change",
                                module.Name);
                        }
                    }
                }

                // Update suite-level registry version if defined
                if (config.TargetProducts.SuiteRegistryConfig != null)
                {
                    _patchLogger.LogInfo("Updating Tool Suite version in Control Panel...");
                    progress?.Report(PatchProgress.Create("Updating Tool Suite version...", 98));
                    // The suite entry receives the top-level ProductVersion of the configuration,
                    // not any per-module version.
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

                // Update OutsideX64 DisplayVersion when any OutsideX64 module was patched successfully
                var patchedOutsideX64Modules = patchedModules.Intersect(Modules.OutsideX64Modules, StringComparer.OrdinalIgnoreCase).ToList();
                // The intersection with Modules.OutsideX64Modules ignores case and drops
                // duplicates. Here patchedModules holds every valid module, since any failure
                // returned earlier.
                if (patchedOutsideX64Modules.Count > 0)
                {
                    _patchLogger.LogInfo("Updating OutsideX64 DisplayVersion (triggered by: {0})...", string.Join(", ", patchedOutsideX64Modules));
                    progress?.Report(PatchProgress.Create("Updating OutsideX64 version in registry...", 98));
                    // The version written is the literal passed here, not a value taken from the
                    // patch configuration.
                    var outsideX64Updated = _registryManager.UpdateOutsideX64DisplayVersion("8.5.6.0");

                    if (outsideX64Updated)
                    {
                        _patchLogger.LogInfo("OutsideX64 DisplayVersion updated successfully to {0}",
                            "8.5.6.0");
                    }
                    else
                    {
                        _patchLogger.LogWarning("Failed to update OutsideX64 DisplayVersion - patch was successful but version in Control Panel may not reflect the change for OutsideX64");
                    }
                }

                // Deploy rollback utility to backup directory for easy access
                if (backupInfo != null)
                {
                    _patchLogger.LogInfo("Deploying rollback utility to backup directory...");
                    progress?.Report(PatchProgress.Create("Deploying rollback utility...", 99));
                    try
                    {
                        // A deploy failure is caught below and only logged, so it never changes
                        // the successful result.
                        await DeployRollbackUtilityAsync(backupInfo.BackupLocation);
                        _patchLogger.LogInfo("Rollback utility deployed successfully to: {0}", backupInfo.BackupLocation);
                        _patchLogger.LogInfo("Users can rollback this patch by running HotfixRollback.exe from the backup directory");
                    }
                    catch (Exception deployEx)
                    {
                        // Non-critical error - patch was successful, but rollback utility won't be available
                        _patchLogger.LogWarning("Failed to deploy rollback utility - patch was successful but rollback utility may not be available. Error: {0}", deployEx.Message);
                    }
                }

                // Log skipped files summary
                lock (_skippedFilesLock)
                {
                    // Reading under _skippedFilesLock keeps the count and the list enumeration
                    // consistent with any other code that holds the same lock.
                    if (_skippedFiles.Count > 0)
                    {
                        _patchLogger.LogWarning("SKIPPED FILES SUMMARY");
                        _patchLogger.LogWarning("Total files skipped due to locks: {0}", _skippedFiles.Count);
                        foreach (var skippedFile in _skippedFiles)
                        {
                            _patchLogger.LogWarning("  - {0}", skippedFile);
                        }
                        _patchLogger.LogWarning("Note: Skipped files (typically fonts) will not be updated. This is expected and safe.");
                    }
                }

                // Log patch summary
                var summary = await _patchLogger.GenerateSummaryReport();
                // The summary report is written to the patch log only; it does not become part of
                // the returned result.
                _patchLogger.LogInfo("Patch Summary:\n{0}", summary);

                progress?.Report(PatchProgress.Create("Patch completed successfully!", 100));
                result.EndTime = DateTime.UtcNow;
                // The completion record is logged before the inner finally runs and overwrites
                // EndTime.
                _patchLogger.LogPatchComplete(true, DateTime.UtcNow - result.StartTime, result);
                
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general Exception handler, so it gets its own
                // message.
                _logger.LogWarning("Patch operation was cancelled");
                result.IsSuccess = false;
                result.Message = "Patch operation was cancelled by user";
                // Recovery rolls back when a backup exists, otherwise it only starts the services
                // that were stopped. A null stoppedServices is passed as is.
                await RecoverAfterFailureAsync(result, backupInfo, validModules, stoppedServices, null);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Patch application failed");
                result.IsSuccess = false;
                result.Message = "Patch failed: " + ex.Message;
                // A ServiceControlException that escapes from, for example, the stop step is
                // recorded with its own error code before recovery.
                if (ex is ServiceControlException)
                {
                    result.Errors.Add(new PatchError { ErrorCode = ErrorCodes.ServiceControlFailed, Message = ex.Message });
                }
                // With a backup in place, RecoverAfterFailureAsync rolls back all modules unless
                // RollbackResult shows a rollback already ran.
                await RecoverAfterFailureAsync(result, backupInfo, validModules, stoppedServices, null);
                return result;
            }
            finally
            {
                // The finally runs after every return inside the try. result is a reference, so
                // the caller sees this last EndTime and the logged Duration.
                result.EndTime = DateTime.UtcNow;
                _patchLogger.LogInfo("=== PATCH PROCESS COMPLETED ===");
                _patchLogger.LogInfo("Duration: {0}", result.Duration);
            }
        }
        finally
        {
            // Ensure the embedded stream is properly disposed
            patchStream?.Dispose();
        }
    }

    /// <summary>
    /// Leaves no product down after a failure: with a backup, all modules are rolled back unless a
    /// rollback already ran (the rollback starts their services again); without one, the services
    /// that were stopped are started again.
    /// </summary>
    private async Task RecoverAfterFailureAsync(PatchResult result, BackupInfo? backupInfo,
        List<ModuleInfo>? modules, List<string>? stoppedServices, IProgress<string>? progress)
    {
        // The modules list is non-null whenever a backup exists, because the backup is only
        // created after validation has assigned it.
        if (backupInfo != null)
        {
            // The ??= keeps a rollback that already ran and does not repeat it; otherwise it runs
            // one now and stores its result.
            result.RollbackResult ??= await RollbackChangesAsync(backupInfo, modules!, result.ModuleResults, progress);
            return;
        }

        // With no backup there is nothing to restore, so the only recovery left is starting the
        // stopped services again.
        await RestartStoppedServicesAsync(stoppedServices, progress);
    }

    /// <summary>
    /// Starts again the services stopped for the patch; a service that fails to start is logged.
    /// </summary>
    private async Task RestartStoppedServicesAsync(List<string>? stoppedServices, IProgress<string>? progress)
    {
        try
        {
            // Runs with whatever list was recorded, including null when the failure came before
            // the stop step.
            await StartAllServicesForModulesAsync(stoppedServices, progress);
        }
        catch (ServiceControlException serviceEx)
        {
            // The exception is swallowed so that a recovery running inside a catch block cannot
            // throw a second exception to the caller.
            _patchLogger.LogError(serviceEx, "Services stopped for the patch could not be started again");
        }
    }

    /// <summary>
    /// Loads patch configuration from archive
    /// </summary>
    private async Task<PatchConfiguration> LoadConfigurationFromArchiveAsync(ZipArchive archive)
    {
        // The entry name must match exactly. A missing entry throws, and a JSON body that
        // deserializes to null throws on the next line.
        var configEntry = archive.GetEntry("patch-config.json") ?? throw new InvalidOperationException("patch-config.json not found");
        using var configStream = configEntry.Open();
        // Deserialization uses the shared JsonDefaults.ReadOptions, so the configuration is read
        // with the same settings used everywhere else.
        var config = await JsonSerializer.DeserializeAsync<PatchConfiguration>(configStream, JsonDefaults.ReadOptions) ?? throw new InvalidOperationException("Invalid patch configuration");
        return config;
    }

    /// <summary>
    /// Loads patch manifest from archive
    /// </summary>
    private async Task<PatchManifest> LoadManifestFromArchiveAsync(ZipArchive archive)
    {
        var manifestEntry = archive.GetEntry("patch-manifest.xml") ?? throw new InvalidOperationException("patch-manifest.xml not found");
        using var manifestStream = manifestEntry.Open();
        var serializer = new XmlSerializer(typeof(PatchManifest));
        // XmlSerializer is synchronous, so it runs inside Task.Run. The "as" cast turns a root of
        // the wrong type into null, which then throws.
        var manifest = await Task.Run(() => serializer.Deserialize(manifestStream) as PatchManifest) ?? throw new InvalidOperationException("Invalid patch manifest");
        return manifest;
    }

    /// <summary>
    /// Validates modules for streaming patch application
    /// </summary>
    private async Task<List<ModuleInfo>> ValidateModulesStreamingAsync(PatchConfiguration config, PatchManifest manifest)
    {
        var validModules = new List<ModuleInfo>();
        
        // First, update registry configurations
        var registryConfigs = config.TargetProducts.Modules
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.RegistryConfig);
        
        // The registry configurations from the patch config are handed over before any
        // GetModuleInfo call, so the lookups below come after this update.
        _registryManager.UpdateModuleConfigurations(registryConfigs);
        
        foreach (var modulePatch in manifest.Modules)
        {
            // A module listed in the manifest but missing from the configuration is logged and
            // left out rather than failing the run.
            if (!config.TargetProducts.Modules.TryGetValue(modulePatch.Name, out var moduleConfig))
            {
                _patchLogger.LogWarning("Module {0} not found in configuration", modulePatch.Name);
                continue;
            }
            
            // GetModuleInfo is synchronous and is pushed onto a worker thread. A null result means
            // the module is not installed, and it is skipped.
            var moduleInfo = await Task.Run(() => _registryManager.GetModuleInfo(modulePatch.Name));
            if (moduleInfo == null)
            {
                _patchLogger.LogWarning("Module {0} is not installed", modulePatch.Name);
                continue;
            }
            
            // Validate version compatibility
            if (!_registryManager.ValidateModuleCompatibility(
                moduleInfo,
                moduleConfig.MinVersion,
                moduleConfig.MaxVersion))
            {
                // A module whose installed version fails the MinVersion/MaxVersion check is
                // skipped with a warning, so one incompatible product does not stop the others.
                _patchLogger.LogWarning("Module {0} version {1} is not compatible",
                    modulePatch.Name, moduleInfo.InstalledVersion);
                continue;
            }
            
            // Populate service names from JSON configuration (auto-detects from module properties if not explicitly set)
            moduleInfo.ServiceNames = moduleConfig.EffectiveServiceNames;
            
            // Only modules that pass all three checks are added, with ServiceNames already filled
            // in for the later stop and start steps.
            validModules.Add(moduleInfo);
            _patchLogger.LogInfo("Module {0} validated: v{1} at {2}", 
                moduleInfo.Name, moduleInfo.InstalledVersion, moduleInfo.InstallPath);
        }
        
        // The list can be empty, and the caller treats that as a failure with ModuleNotFound.
        return validModules;
    }
}
