/*
 * Starts a service through layered retries, records pre-patch version strings, places a rollback
 * executable and a text guide in a backup folder, and releases engine resources.
 * StartServiceWithRetryAsync runs one round of automatic attempts through _serviceController. When
 * _dialogService is present, it then asks the user before each further single attempt, and it
 * turns every final failure into a ServiceControlException. CaptureCurrentVersionsAsync builds a
 * name-to-version map from each module's installed version plus the suite value read from HKLM.
 * DeployRollbackUtilityAsync copies the embedded HotfixRollback.exe resource to disk and writes
 * the text that CreateRollbackInstructions builds beside it, while Dispose cancels and releases
 * shared fields once, guarded by _disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Services;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Core patch management engine
    /// </summary>
    public sealed partial class PatchEngine : IDisposable
    {
        /// <summary>
        /// Starts a service with automatic internal retries and optional manual retry dialog.
        /// </summary>
        /// <param name="serviceName">Name of the service to start.</param>
        /// <param name="moduleName">Name of the module (for logging and dialog).</param>
        /// <returns>True if service started successfully, false if user cancelled retry.</returns>
        private async Task<bool> StartServiceWithRetryAsync(string serviceName, string moduleName)
        {
            // Counts rounds: round one is the automatic burst and each later round is one
            // user-approved attempt. A value of zero or less in _serviceManualAttempts skips the
            // loop and leads straight to the final throw at the end of the method.
            int manualAttempts = 0;
            int maxManualAttempts = _serviceManualAttempts; // Configurable manual attempts
            // Worst-case attempt count across all rounds: for example 2 internal retries and 3
            // manual attempts give 2 + 1 + (3 - 1) = 5, that is three automatic tries followed by
            // two user-approved ones.
            int totalPossibleAttempts = _serviceInternalRetries + 1 + (maxManualAttempts - 1);
            
            _patchLogger.LogInfo("Starting service start with retry: {0} (Max total attempts: {1})", serviceName, totalPossibleAttempts);
            
            // Each pass is one round, and the loop ends only by returning true or by one of the
            // throws below.
            while (manualAttempts < maxManualAttempts)
            {
                manualAttempts++;
                
                // Internal automatic retry loop
                int maxInternalRetries = _serviceInternalRetries;
                // Round one loops internalAttempt from 0 to maxInternalRetries inclusive, so it
                // makes maxInternalRetries + 1 tries, while every later round makes exactly one
                // try.
                bool success = false;
                
                // For the first manual attempt, try automatic retries
                // For subsequent manual attempts (after user confirmation), do a single attempt
                if (manualAttempts == 1)
                {
                    // First attempt: try with automatic internal retries
                    for (int internalAttempt = 0; internalAttempt <= maxInternalRetries; internalAttempt++)
                {
                    // Wait 10 seconds before retry (except for first attempt)
                    if (internalAttempt > 0)
                    {
                        // The pause only separates tries and the first automatic try runs
                        // immediately, so with 2 internal retries round one spends about 20
                        // seconds waiting plus the time of three start calls.
                        _patchLogger.LogInfo("Waiting 10 seconds before internal retry attempt {0}/{1} for service: {2}", 
                            internalAttempt, maxInternalRetries, serviceName);
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                    
                    // Both the structured logger and the patch log receive the same event,
                    // numbered from 1 while internalAttempt counts from 0.
                    _logger.LogInformation("Attempting to start service: {Service} (Automatic attempt {Attempt}/{MaxAutomatic})", 
                        serviceName, internalAttempt + 1, maxInternalRetries + 1);
                    _patchLogger.LogInfo("Attempting to start service: {0} (Automatic attempt {1}/{2})", 
                        serviceName, internalAttempt + 1, maxInternalRetries + 1);
                        
                    // Only a true result counts as success; an exception thrown by the controller
                    // is not caught here and leaves the method at once, skipping the remaining
                    // retries and the dialog.
                    success = await _serviceController.StartServiceAsync(serviceName);
                        
                    if (success)
                    {
                        _patchLogger.LogInfo("Successfully started service: {0}", serviceName);
                        // Returning on the first success means no further tries, delays or dialogs
                        // happen.
                        return true;
                    }
                    else
                    {
                        // The warning is logged only while another automatic try remains; the last
                        // automatic failure is reported instead by the total-attempt warning after
                        // the round.
                        if (internalAttempt < maxInternalRetries)
                        {
                            _logger.LogWarning("Failed to start service: {Service}, will retry automatically in 10 seconds (Attempt {Attempt}/{Max})", 
                                serviceName, internalAttempt + 1, maxInternalRetries + 1);
                            _patchLogger.LogWarning("Failed to start service: {0}, will retry automatically in 10 seconds (Attempt {1}/{2})", 
                                serviceName, internalAttempt + 1, maxInternalRetries + 1);
                        }
                    }
                }
                }
                else
                {
                    // Subsequent manual attempts: wait before retry (user-initiated)
                    _patchLogger.LogInfo("Waiting 10 seconds before manual retry attempt for service: {0}", serviceName);
                    // Later rounds always wait 10 seconds before their single try, even right
                    // after the user has confirmed the retry.
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    
                    // Running total across rounds: with 2 internal retries, round 2 is attempt 3 +
                    // 1 = 4 and round 3 is attempt 5.
                    int totalAttempt = maxInternalRetries + 1 + (manualAttempts - 1);
                    // Manual retries are shown as manualAttempts - 1, so round 2 appears as manual
                    // retry 1 of maxManualAttempts - 1.
                    _logger.LogInformation("Attempting to start service: {Service} (Manual retry {ManualAttempt}/{MaxManual}, Total attempt {TotalAttempt}/{MaxTotal})", 
                        serviceName, manualAttempts - 1, maxManualAttempts - 1, totalAttempt, totalPossibleAttempts);
                    _patchLogger.LogInfo("Attempting to start service: {0} (Manual retry {1}/{2}, Total attempt {3}/{4})", 
                        serviceName, manualAttempts - 1, maxManualAttempts - 1, totalAttempt, totalPossibleAttempts);
                    
                    // As in round one, only a true result ends the method successfully, and a
                    // false result falls through to the failure handling below.
                    success = await _serviceController.StartServiceAsync(serviceName);
                    
                    if (success)
                    {
                        _patchLogger.LogInfo("Successfully started service: {0}", serviceName);
                        return true;
                    }
                }
                
                // If we get here, all automatic retries for this manual attempt failed
                int currentTotalAttempt = manualAttempts == 1 ? (maxInternalRetries + 1) : (maxInternalRetries + 1 + (manualAttempts - 1));
                // Both branches of the conditional above give maxInternalRetries + 1 +
                // (manualAttempts - 1), since that last term is zero in round one; with 2 internal
                // retries the count is 3 after round one and 4 after round two.
                _logger.LogWarning("Failed to start service: {Service} (Total attempt {CurrentAttempt}/{MaxTotal})", 
                    serviceName, currentTotalAttempt, totalPossibleAttempts);
                _patchLogger.LogWarning("Failed to start service: {0} (Total attempt {1}/{2})", 
                    serviceName, currentTotalAttempt, totalPossibleAttempts);
                
                // Silent mode check: If no dialog service, throw exception immediately
                // This ensures silent mode never hangs waiting for user input
                if (_dialogService == null)
                {
                    // With no dialog service the method throws after the first failed round
                    // whatever the number of configured manual attempts, because this check runs
                    // before the last-attempt check.
                    _patchLogger.LogInfo("Silent mode detected: No dialog service available");
                    _patchLogger.LogError(
                        new Exception($"Failed to start service {serviceName} after {currentTotalAttempt} retry attempts in silent mode"),
                        "Service start failed in silent mode: " + serviceName);
                    // The reported count is currentTotalAttempt, which in this path is always
                    // maxInternalRetries + 1 because the throw happens after round one.
                    throw new ServiceControlException(serviceName,
                        $"Failed to start service '{serviceName}' after {currentTotalAttempt} automatic retry attempts. " +
                        $"Service may have dependency issues or configuration problems. Installation will be rolled back.");
                }
                
                // If this was the last attempt, throw exception
                if (manualAttempts >= maxManualAttempts)
                {
                    // Reached only when a dialog service exists and every round has failed; with
                    // maxManualAttempts of 1 this happens right after round one, so no dialog is
                    // shown at all.
                    _patchLogger.LogError(
                        new Exception($"Failed to start service {serviceName} after {totalPossibleAttempts} total attempts ({maxInternalRetries + 1} automatic + {maxManualAttempts - 1} manual retries)"),
                        "Service start failed: " + serviceName);
                    throw new ServiceControlException(serviceName, 
                        $"Failed to start service after {totalPossibleAttempts} total attempts");
                }
                
                // Determine if this is a single module operation (show detailed message) or multiple modules (generic message)
                bool isSingleModule = !string.IsNullOrEmpty(moduleName) && 
                                     !moduleName.Equals("All Modules", StringComparison.OrdinalIgnoreCase) &&
                                     !moduleName.Equals("Rollback", StringComparison.OrdinalIgnoreCase);
                
                // Empty, null, "All Modules" and "Rollback" (in any letter case) get the text
                // without a module name, and any other value gets text naming the module; round
                // one's text also states how many automatic attempts were made.
                string additionalMessage;
                if (isSingleModule)
                {
                    // Single module: show detailed message with module name
                    additionalMessage = manualAttempts == 1
                        ? $"The service could not be started after {maxInternalRetries + 1} automatic attempts for module '{moduleName}'. The patch files have been updated, but the service needs to be started manually."
                        : $"The service could not be started for module '{moduleName}'. The patch files have been updated, but the service needs to be started manually.";
                }
                else
                {
                    // Multiple modules (All Modules/Unpatch): show generic message
                    additionalMessage = manualAttempts == 1
                        ? $"The service could not be started after {maxInternalRetries + 1} automatic attempts. The patch files have been updated, but the service needs to be started manually."
                        : $"The service could not be started. The patch files have been updated, but the service needs to be started manually.";
                }
                
                // Ask user if they want to retry
                bool userWantsRetry = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName,
                    "Start",
                    additionalMessage);
                
                // A true answer falls through to the next loop round, which waits 10 seconds and
                // tries once more. A false answer throws ServiceControlException, so this method
                // itself never returns false.
                if (userWantsRetry)
                {
                    _patchLogger.LogInfo("User chose to manually retry starting service: {0}", serviceName);
                    // Continue loop for manual retry
                }
                else
                {
                    _patchLogger.LogError(
                        new Exception("User cancelled patch installation when service " + serviceName + " failed to start"),
                        "User cancelled installation");
                    throw new ServiceControlException(serviceName, "User cancelled patch installation");
                }
            }
            
            // Should not reach here, but kept for safety
            throw new ServiceControlException(serviceName, "Failed to start service");
        }
        
        /// <summary>
        /// Captures current installed versions for all modules before patch installation
        /// </summary>
        /// <param name="modules">List of modules to capture versions for.</param>
        /// <param name="config">Patch configuration containing suite registry info.</param>
        /// <returns>Dictionary mapping module names to their version strings.</returns>
        private async Task<Dictionary<string, string>> CaptureCurrentVersionsAsync(
            List<ModuleInfo> modules,
            PatchConfiguration config)
        {
            // Module entries are keyed by module.Name, so a repeated name keeps the last non-empty
            // version seen; the suite entry goes under the fixed key __SUITE__ and is written
            // after all modules.
            var versions = new Dictionary<string, string>();
            
            _patchLogger.LogInfo("--- Capturing Pre-Patch Version Information ---");
            
            // Capture version for each module
            foreach (var module in modules)
            {
                // Each module is read inside its own try, so a module whose version read throws is
                // logged as a warning and the remaining modules are still captured.
                try
                {
                    string version = module.InstalledVersionString;
                    // Null or empty versions are left out of the map rather than stored as blanks,
                    // so a missing key means no version was found or reading it failed.
                    if (!string.IsNullOrEmpty(version))
                    {
                        versions[module.Name] = version;
                        _patchLogger.LogInfo("  {0}: {1}", module.Name, version);
                    }
                    else
                    {
                        _patchLogger.LogWarning("  {0}: Version not found in registry", module.Name);
                    }
                }
                catch (Exception ex)
                {
                    _patchLogger.LogWarning("Failed to capture version for {0}: {1}", module.Name, ex.Message);
                }
            }
            
            // Capture Tool Suite version
            if (config.TargetProducts.SuiteRegistryConfig != null)
            {
                // The suite lookup runs only when SuiteRegistryConfig is set, and any registry
                // error is logged and swallowed so the module results are still returned.
                try
                {
                    var suiteKey = config.TargetProducts.SuiteRegistryConfig.RegistryPath;
                    var suiteValue = config.TargetProducts.SuiteRegistryConfig.KeyName;
                    
                    _patchLogger.LogInfo("  Reading Tool Suite version from: HKLM\\{0}\\{1}", suiteKey, suiteValue);
                    
                    // OpenSubKey opens the key read-only and returns null when the path does not
                    // exist, which the null-conditional chain below turns into an empty result and
                    // a warning.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(suiteKey))
                    {
                        // A missing value also yields null, and any registry value type found is
                        // turned into text with ToString.
                        var suiteVersion = key?.GetValue(suiteValue)?.ToString();
                        if (!string.IsNullOrEmpty(suiteVersion))
                        {
                            versions["__SUITE__"] = suiteVersion;
                            _patchLogger.LogInfo("  Tool Suite: {0}", suiteVersion);
                        }
                        else
                        {
                            _patchLogger.LogWarning("  Tool Suite: Version not found in registry");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _patchLogger.LogWarning("Failed to capture suite version: {0}", ex.Message);
                }
            }
            
            _patchLogger.LogInfo("Total version entries captured: {0}", versions.Count);
            // No step above awaits real I/O, so the task this method returns has already completed
            // by the time the caller receives it.
            return await Task.FromResult(versions);
        }
        
        /// <summary>
        /// Deploys the HotfixRollback utility to the backup directory for easy rollback access.
        /// </summary>
        /// <param name="backupDirectory">Backup directory path where rollback utility will be deployed.</param>
        private async Task DeployRollbackUtilityAsync(string backupDirectory)
        {
            // The backup directory must already exist because neither the executable copy nor the
            // instructions write creates it, and any failure in this method propagates to the
            // caller.
            _patchLogger.LogInfo("Deploying rollback utility to backup directory: {0}", backupDirectory);
            
            // Path where HotfixRollback.exe will be extracted
            string targetExePath = Path.Combine(backupDirectory, "HotfixRollback.exe");
            
            // Extract embedded HotfixRollback.exe from resources
            _patchLogger.LogInfo("Extracting embedded HotfixRollback.exe to: {0}", targetExePath);
            
            var assembly = Assembly.GetExecutingAssembly();
            // The manifest resource name must match exactly as written, and
            // GetManifestResourceStream returns null when no resource has this name.
            string resourceName = "HotfixRollback.exe";
            
            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    // List all available resources for debugging
                    var availableResources = assembly.GetManifestResourceNames();
                    // Logging every embedded resource name before throwing shows which names the
                    // assembly really contains when the lookup fails.
                    _patchLogger.LogWarning("Available embedded resources: {0}", string.Join(", ", availableResources));
                    
                    _patchLogger.LogWarning("HotfixRollback.exe not found in embedded resources with name: {0}", resourceName);
                    throw new FileNotFoundException(
                        $"HotfixRollback.exe not found in embedded resources. Resource name: {resourceName}");
                }
                
                _patchLogger.LogInfo("Found embedded resource: {0}, Size: {1} bytes", resourceName, resourceStream.Length);
                
                // Extract to target path
                using (var fileStream = new FileStream(targetExePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // FileMode.Create overwrites an existing HotfixRollback.exe and FileShare.None
                    // blocks other opens during the copy; the inner using closes the file before
                    // the existence check below.
                    await resourceStream.CopyToAsync(fileStream);
                }
                
                // Length still reports the full resource size after copying, because reading a
                // stream moves its position but does not change its length.
                _patchLogger.LogInfo("HotfixRollback.exe extracted successfully ({0} bytes)", resourceStream.Length);
            }
            
            // Verify extraction
            if (!File.Exists(targetExePath))
            {
                // This check confirms only that the file exists, not that its size or content
                // match the resource.
                throw new IOException("Failed to extract HotfixRollback.exe to: " + targetExePath);
            }
            
            // Create instructions file
            string instructionsPath = Path.Combine(backupDirectory, "ROLLBACK_INSTRUCTIONS.txt");
            // The instructions embed the backup path and the current local time, and
            // WriteAllTextAsync replaces any earlier instructions file at that path.
            string instructions = CreateRollbackInstructions(backupDirectory);
            
            _patchLogger.LogInfo("Creating rollback instructions file: {0}", instructionsPath);
            await File.WriteAllTextAsync(instructionsPath, instructions);
            _patchLogger.LogInfo("Rollback instructions file created successfully");
            
            // These banner lines go to the patch log only and gather the backup location,
            // executable path and instructions path into one block.
            _patchLogger.LogInfo("========================================");
            _patchLogger.LogInfo("ROLLBACK UTILITY DEPLOYED SUCCESSFULLY");
            _patchLogger.LogInfo("========================================");
            _patchLogger.LogInfo("Location: {0}", backupDirectory);
            _patchLogger.LogInfo("To rollback this patch, run: {0}", targetExePath);
            _patchLogger.LogInfo("For detailed instructions, see: {0}", instructionsPath);
            _patchLogger.LogInfo("========================================");
        }
        
        /// <summary>
        /// Creates detailed rollback instructions text file content for the backup directory.
        /// </summary>
        /// <param name="backupDirectory">Backup directory path for rollback instructions.</param>
        /// <returns>Rollback instructions text content.</returns>
        private string CreateRollbackInstructions(string backupDirectory)
        {
            // Built as a verbatim interpolated string, so doubled quotes become single quotes
            // around the path, keeping the cd and command-line examples valid when backupDirectory
            // contains spaces. The Backup Created stamp is the local time when this method runs.
            return $@"================================================================================
                   VELRIRO FORENSIC TOOLS - HOTFIX ROLLBACK UTILITY
================================================================================

OVERVIEW
--------
This directory contains a backup of your system state before the hotfix was
applied. You can use the HotfixRollback.exe utility to restore your system to
its previous state.

IMPORTANT NOTES
---------------
- This rollback utility should be run by a system administrator
- All Velriro services will be stopped during the rollback process
- The rollback will restore files and registry versions to their pre-patch state
- You can rollback individual modules or all modules at once
- The rollback process includes validation to ensure backup integrity

WHEN TO USE ROLLBACK
--------------------
Use this rollback utility if:
- You experience issues after applying the hotfix
- You need to revert to the previous version for any reason
- You want to restore specific modules to their previous state

HOW TO ROLLBACK
---------------
METHOD 1: Run from this directory
  1. Open Command Prompt or PowerShell AS ADMINISTRATOR
  2. Navigate to this directory:
     cd ""{backupDirectory}""
  3. Run the rollback utility:
     HotfixRollback.exe

METHOD 2: Run from anywhere with path argument
  1. Open Command Prompt or PowerShell AS ADMINISTRATOR
  2. Run: HotfixRollback.exe ""{backupDirectory}""

ROLLBACK PROCESS
----------------
The rollback utility will guide you through the following steps:

1. VALIDATION
   - Verifies backup integrity (all files present and uncorrupted)
   - Checks that modules are still installed
   - Validates sufficient disk space
   - Ensures no patch processes are running

2. MODULE SELECTION
   - Shows all modules that were patched
   - Displays current version vs. previous version
   - Allows you to select which modules to rollback
   - You can rollback all modules or specific ones

3. ROLLBACK EXECUTION
   For each selected module, the utility will:
   - Stop all related Windows services
   - Wait 10 seconds for clean shutdown
   - Terminate specific processes (ProcessingManager.exe, ProcessingEngine.exe, PLImonitor.exe)
   - Restore backed-up files
   - Restore registry version information
   - Wait 10 seconds for file system stabilization
   - Restart Windows services

4. RESULTS
   - Shows detailed results for each module
   - Indicates success or any errors encountered
   - Provides recommendations for next steps

BACKUP CONTENTS
---------------
This directory contains:
- backup-manifest.json: Metadata about the backup and patch
- Files/: Directory containing all backed-up files
- HotfixRollback.exe: The rollback utility (this program)
- ROLLBACK_INSTRUCTIONS.txt: This file

TROUBLESHOOTING
---------------
If rollback fails:
1. Check that you are running as Administrator
2. Ensure no Velriro applications are currently running
3. Check Windows Event Viewer for service-related errors
4. Review the rollback log file (created in same directory as utility)
5. Contact Velriro Support with the log files

SUPPORT
-------
For assistance with the rollback process, contact Velriro Support:
- Include the backup-manifest.json file
- Include any log files generated during rollback
- Describe the issue you experienced that led to rollback

================================================================================
Backup Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}
Backup Location: {backupDirectory}
================================================================================
";
        }

        /// <summary>
        /// Disposes PatchEngine resources, canceling operations and releasing cached data.
        /// </summary>
        public void Dispose()
        {
            // The _disposed flag makes second and later calls do nothing.
            if (!_disposed)
            {
                // Cancel runs before Dispose so work watching the token sees the cancellation,
                // since cancelling an already disposed source throws ObjectDisposedException.
                _cancellationSource?.Cancel();
                _cancellationSource?.Dispose();
                // The null-conditional calls let Dispose run even when the hash cache or process
                // manager was never created.
                _hashCache?.Clear();
                _processManager?.Dispose();
                // The flag is set only after every release step, so an exception in one of them
                // leaves _disposed false and a later call repeats the whole sequence.
                _disposed = true;
            }
        }
    }
}
