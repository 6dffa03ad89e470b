using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using Velriro.PatchManager.Client.Services;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Security;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Core patch engine for applying patches to modules
/// </summary>
public sealed partial class PatchEngine : IDisposable
{
    /// <summary>
    /// Modify a previously patched directory (restore backup, validate, reapply patch)
    /// </summary>
    private async Task ModifyDirectoryAsync(ModuleInfo module, ModifyDirectoryOperation dir,
        Dictionary<string, byte[]> patchFiles)
    {
        // Both doubled backslashes and forward slashes are folded to single backslashes, so "a//b"
        // becomes "a\\b" and "a\\\\b" becomes "a\\b" before the path is confined to the module.
        var normalizedPath = dir.Path.Replace(@"\\", @"\").Replace("/", @"\");
        // Throws InvalidOperationException when the patch path resolves outside the module install
        // path, so nothing is touched before that check passes.
        var targetPath = CombineWithinModule(module.InstallPath, normalizedPath);
        _patchLogger.LogDebug("Modifying directory: {0}", targetPath);
        _patchLogger.LogDebug("PreserveExtra: {0}", dir.PreserveExtraSubdirectories);

        // If directory exists, validate it matches what the patch expects
        if (!Directory.Exists(targetPath))
        {
            // A missing directory is not an error here: no hash is checked, nothing is cleaned,
            // and the add step below creates it from the patch files.
            _patchLogger.LogWarning("Directory to modify does not exist: {0}, treating as new directory", targetPath);
        }
        else
        {
            // Validate current state matches what we expect to modify
            if (!string.IsNullOrEmpty(dir.OriginalHash))
            {
                // The hash honours the operation's Recursive flag and ExcludePatterns, so files
                // matching those patterns can differ without failing validation.
                var currentHash = await HashValidator.GenerateDirectoryHashAsync(targetPath, dir.Recursive,
                    dir.ExcludePatterns);

                // An empty or null OriginalHash skips validation entirely; otherwise any mismatch
                // aborts before a single file is deleted.
                if (currentHash != dir.OriginalHash)
                {
                    _patchLogger.LogValidation("Original Directory Hash", targetPath, false,
                        $"Expected: {dir.OriginalHash}, Actual: {currentHash}");
                    throw new HashValidationException(targetPath, module.Name);
                }

                _patchLogger.LogValidation("Original Directory Hash", targetPath, true,
                    $"Hash: {currentHash}");
            }
            
            // Clean the directory contents unless PreserveExtraSubdirectories is true
            if (!dir.PreserveExtraSubdirectories)
            {
                // Delete all files in the directory (and subdirectories)
                foreach (var file in Directory.GetFiles(targetPath, "*", SearchOption.AllDirectories))
                {
                    // Files go first so that every subdirectory is empty when it is removed
                    // non-recursively below.
                    File.Delete(file);
                }

                // Delete all subdirectories (keeping the main directory)
                foreach (var subdir in Directory.GetDirectories(targetPath, "*", SearchOption.AllDirectories)
                             .OrderByDescending(d => d.Length))
                {
                    // Subdirectories are taken longest path first, so children are removed before
                    // their parents; the existence check tolerates entries that have already gone.
                    if (Directory.Exists(subdir))
                    {
                        // Non-recursive delete throws if a file appeared after the file pass,
                        // rather than silently removing it.
                        Directory.Delete(subdir, false);
                    }
                }

                // With PreserveExtraSubdirectories set, existing files stay and only paths present
                // in the patch are overwritten.
                _patchLogger.LogDebug("Cleaned directory contents: {0}", targetPath);
            }
            // else: keeping existing contents - new files/folders will overwrite matching paths
        }

        // Now add all the new files from the patch
        await AddDirectoryAsync(module, dir, patchFiles);

        _patchLogger.LogInfo("Successfully modified directory: {0}", normalizedPath);
        _logger.LogDebug("Modified directory: {Path}", targetPath);
    }

    /// <summary>
    /// Delete a previously patched directory
    /// </summary>
    private async Task DeleteDirectoryAsync(ModuleInfo module, DeleteDirectoryOperation dir)
    {
        // Same normalization and containment rule as the modify path.
        var normalizedPath = dir.Path.Replace(@"\\", @"\").Replace("/", @"\");
        var targetPath = CombineWithinModule(module.InstallPath, normalizedPath);

        _patchLogger.LogDebug("Deleting directory: {0}", targetPath);
        _patchLogger.LogDebug("Force delete: {0}", dir.Force);

        // If directory doesn't exist, treat as success (already deleted)
        if (!Directory.Exists(targetPath))
        {
            _logger.LogWarning("Directory to delete not found: {Path}", targetPath);
            _patchLogger.LogWarning("Directory to delete not found: {0}", targetPath);
            // A missing directory counts as already deleted, so reapplying the operation does not
            // fail.
            return;
        }

        // Metadata is read only for logging; fileCount appears in the success message below.
        var (totalSize, fileCount) = await HashValidator.GetDirectoryMetadataAsync(targetPath, true, null);
        _patchLogger.LogDebug("Directory to delete - Files: {0}, Total Size: {1} bytes", fileCount, totalSize);

        // Validate directory before deletion (unless force is true)
        if (!string.IsNullOrEmpty(dir.ExpectedHash) && !dir.Force)
        {
            // Deletion validation is always recursive with no exclusions, unlike the modify path
            // which uses the operation's own settings.
            var currentHash = await HashValidator.GenerateDirectoryHashAsync(targetPath, true, null);

            // Force or an empty ExpectedHash skips this check, so the directory is removed
            // whatever it holds.
            if (currentHash != dir.ExpectedHash)
            {
                _patchLogger.LogValidation("Delete Directory Hash", targetPath, false,
                    $"Expected: {dir.ExpectedHash}, Actual: {currentHash}");
                throw new HashValidationException(targetPath, module.Name);
            }

            _patchLogger.LogValidation("Delete Directory Hash", targetPath, true,
                $"Hash: {currentHash}");
        }

        // Delete the directory and all its contents
        Directory.Delete(targetPath, true);

        _patchLogger.LogInfo("Successfully deleted directory: {0} ({1} files)", normalizedPath, fileCount);
        _logger.LogDebug("Deleted directory: {Path}", targetPath);
    }

    /// <summary>
    /// Order matters: stop services, wait, terminate processes, restore files, then restart
    /// services. Restoring earlier would hit files still held open.
    /// </summary>
    private async Task<RollbackResult> RollbackChangesAsync(BackupInfo backupInfo, List<ModuleInfo> modules,
        List<ModulePatchResult> moduleResults, IProgress<string>? progress = null)
    {
        var rollbackResult = new RollbackResult();

        try
        {
            _logger.LogInformation("Rolling back patch changes");
            _patchLogger.LogInfo("INITIATING ROLLBACK");

            // Get affected module names (only modules that were patched)
            var moduleNames = modules.Select(m => m.Name).ToList();

            // Summary: What will be rolled back
            _patchLogger.LogInfo("Rolling back {0} module(s): {1}", modules.Count, string.Join(", ", moduleNames));
            // Only backed-up files whose Module matches a rolled-back module name count toward the
            // restore figures.
            var totalFilesInBackup = backupInfo.BackedUpFiles.Count;
            var affectedFiles = backupInfo.BackedUpFiles.Count(f => moduleNames.Contains(f.Module));
            _patchLogger.LogInfo("Total files in backup: {0}, Files affected by rollback: {1}", totalFilesInBackup,
                affectedFiles);

            // Report start of rollback
            progress?.Report($"ROLLBACK_START: Rolling back {modules.Count} module(s)...");

            // Stop services BEFORE file restoration
            progress?.Report("ROLLBACK_STOP_SERVICES: Stopping services before file restoration...");
            // Services that fail to stop are recorded but do not halt the rollback; the restore is
            // still attempted.
            var servicesFailedToStop = await StopAllServicesForRollbackAsync(modules, progress);
            rollbackResult.ServicesFailedToStop.AddRange(servicesFailedToStop);

            // Give services a moment to fully stop and release file handles
            _patchLogger.LogInfo("Waiting 10 seconds for services to fully stop and release file handles...");
            progress?.Report("ROLLBACK_RESTORE_FILES: Waiting for file handles to release...");
            // Fixed 10 second pause added to every rollback, giving stopped services time to
            // release handles before processes are killed.
            await Task.Delay(TimeSpan.FromSeconds(10));
            _patchLogger.LogInfo("Wait complete - proceeding with process termination");

            // Terminate processes BEFORE file restoration
            progress?.Report(
                "ROLLBACK_TERMINATE_PROCESSES: Terminating processes before file restoration...");
            var processesFailedToTerminate = await TerminateAllProcessesForRollbackAsync(modules, progress);
            rollbackResult.ProcessesFailedToTerminate.AddRange(processesFailedToTerminate);

            // Now restore files (after services and processes are stopped)
            _patchLogger.LogInfo("PERFORMING FILE ROLLBACK");
            progress?.Report($"ROLLBACK_RESTORE_FILES: Restoring {affectedFiles} files from backup...");

            // Capture the success status for consistent usage throughout the method
            var filesRestoreSuccess = await _backupManager.RestoreBackupAsync(backupInfo, moduleNames);
            // Restore is all-or-nothing from this method's view, so the counts below are either
            // every affected file or none.
            rollbackResult.FilesRestoreSuccess = filesRestoreSuccess;

            if (filesRestoreSuccess)
            {
                rollbackResult.FilesRestored = affectedFiles;
                rollbackResult.FilesFailedToRestore = 0;
            }
            else
            {
                rollbackResult.FilesRestored = 0;
                rollbackResult.FilesFailedToRestore = affectedFiles;
            }

            _patchLogger.LogRollback("Patch operation failed - rollback performed", filesRestoreSuccess);

            if (!filesRestoreSuccess)
            {
                _patchLogger.LogError(new Exception("Rollback was not fully successful"), "Rollback operation");
            }
            else
            {
                _patchLogger.LogInfo("File rollback completed successfully");
            }

            // Collect service names (prefer ServiceNames list only)
            var serviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only ServiceNames are used; modules with a null or empty list contribute nothing,
            // and blank names are dropped. The case-insensitive set removes duplicates shared
            // between modules.
            foreach (var m in modules)
            {
                if (m.ServiceNames != null && m.ServiceNames.Count > 0)
                {
                    foreach (var s in m.ServiceNames)
                    {
                        if (!string.IsNullOrWhiteSpace(s))
                            serviceNames.Add(s);
                    }
                }
            }

            progress?.Report($"ROLLBACK_START_SERVICES: Restarting {serviceNames.Count} service(s)...");

            // Services are restarted even when the file restore failed.
            var servicesFailedToStart = await StartAllServicesForRollbackAsync(serviceNames.ToList(), progress);
            rollbackResult.ServicesFailedToStart.AddRange(servicesFailedToStart);

            // Determine overall rollback success
            // File restoration success is the primary indicator of successful rollback
            rollbackResult.IsFullySuccessful = filesRestoreSuccess &&
                                               rollbackResult.ServicesFailedToStop.Count == 0 &&
                                               rollbackResult.ProcessesFailedToTerminate.Count == 0 &&
                                               rollbackResult.ServicesFailedToStart.Count == 0;

            _patchLogger.LogInfo("ROLLBACK COMPLETE");
            _patchLogger.LogInfo("Rollback result: {0}",
                rollbackResult.IsFullySuccessful ? "Fully successful" : "Completed with issues");

            // Report rollback completion
            if (rollbackResult.IsFullySuccessful)
            {
                // Reports carry a "ROLLBACK_COMPLETE:" prefix followed by SUCCESS, WARNING or
                // FAILED, which receivers of the progress stream can key on.
                progress?.Report("ROLLBACK_COMPLETE:SUCCESS - All changes rolled back successfully");
            }
            else if (filesRestoreSuccess && rollbackResult.ServicesFailedToStart.Count > 0)
            {
                // Special case: Files restored fine, but service couldn't start
                var serviceList = string.Join(", ", rollbackResult.ServicesFailedToStart);
                progress?.Report(
                    $"ROLLBACK_COMPLETE:WARNING: Files restored successfully but unable to start service(s): {serviceList}");
            }
            else
            {
                progress?.Report(
                    $"ROLLBACK_COMPLETE:FAILED - {rollbackResult.GetSummary()}");
            }

            if (!rollbackResult.IsFullySuccessful)
            {
                _patchLogger.LogInfo("Rollback summary: {0}", rollbackResult.GetSummary());
            }

            // Update module results with rollback status AFTER all operations complete
            foreach (var module in modules)
            {
                // Only the first result with a matching name is updated; modules without a result
                // are skipped.
                var result = moduleResults.FirstOrDefault(mr => mr.ModuleName == module.Name);
                // Modules whose own patch failed keep the PatchFailed status and are not marked as
                // rolled back.
                if (result != null && result.WasPatched && result.Status != ModuleStatus.PatchFailed)
                {
                    result.WasRolledBack = true;

                    // Determine if this module had service issues
                    var hasServiceIssues = module.ServiceNames?.Where(s =>
                        rollbackResult.ServicesFailedToStart.Contains(s)).ToList() ?? [];

                    // Set detailed rollback status
                    if (filesRestoreSuccess && hasServiceIssues.Count == 0)
                    {
                        // A service failure only affects the modules that list that service; other
                        // modules sharing the same failed file restore or success are graded on
                        // files alone.
                        result.Status = ModuleStatus.RolledBackSuccessfully;
                    }
                    else if (filesRestoreSuccess)
                    {
                        // Files restored but services failed - consider this a success with warning
                        result.Status = ModuleStatus.RolledBackWithWarning;
                    }
                    else
                    {
                        result.Status = ModuleStatus.RollbackFailed;
                    }

                    // Add detailed rollback info
                    var moduleFilesInBackup = backupInfo.BackedUpFiles.Count(f => f.Module == module.Name);
                    // Per-module counts come from the backup entries for that module, e.g. 3 of 10
                    // backed-up files gives FilesRestored = 3 when the restore succeeded.
                    result.RollbackInfo = new ModuleRollbackInfo
                    {
                        IsSuccessful = filesRestoreSuccess,
                        FilesRestored = filesRestoreSuccess ? moduleFilesInBackup : 0,
                        FilesFailedToRestore = filesRestoreSuccess ? 0 : moduleFilesInBackup,
                        ServicesFailedToStart = hasServiceIssues,
                        Message = result.Status switch
                        {
                            ModuleStatus.RolledBackSuccessfully => "Rolled back successfully",
                            ModuleStatus.RolledBackWithWarning =>
                                $"Files restored but unable to start service(s): {string.Join(", ", hasServiceIssues)}",
                            _ => "Rollback failed - see logs for details"
                        }
                    };

                    _patchLogger.LogInfo("Module {0} rollback status: {1}", module.Name, result.Status);
                }
            }

            return rollbackResult;
        }
        catch (Exception rollbackEx)
        {
            // Any exception turns every patched module into RollbackFailed, even if some steps
            // above had already finished.
            _logger.LogError(rollbackEx, "Rollback failed");
            _patchLogger.LogError(rollbackEx, "Rollback operation failed");
            _patchLogger.LogRollback("Exception during rollback", false);

            // Mark all patched modules as rollback failed
            foreach (var result in moduleResults.Where(mr =>
                         mr.WasPatched && mr.Status != ModuleStatus.PatchFailed))
            {
                result.WasRolledBack = true;
                result.Status = ModuleStatus.RollbackFailed;
                result.RollbackInfo = new ModuleRollbackInfo
                {
                    IsSuccessful = false,
                    Message = "Rollback failed due to exception - see logs"
                };
            }

            // Mark rollback as completely failed
            rollbackResult.IsFullySuccessful = false;
            rollbackResult.FilesRestoreSuccess = false;
            return rollbackResult;
        }
    }

    /// <summary>
    /// Combine a module install path with a relative path, ensuring the result stays inside the install path
    /// </summary>
    private static string CombineWithinModule(string basePath, string relativePath)
    {
        // Path.Combine returns the relative path alone if it is rooted, which the check below then
        // rejects unless it still lies under the base.
        var combined = Path.Combine(basePath, relativePath);
        // An empty base is treated as the current directory so GetFullPath does not throw.
        var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        var fullTarget = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
        var relative = Path.GetRelativePath(fullBase, fullTarget);

        // Rejects "..", paths starting with "..\\" or "../", and rooted results such as a
        // different drive; a name like "..foo" inside the base is still allowed.
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
            Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException(
                $"Path '{relativePath}' resolves outside of the module install path '{basePath}'.");
        }

        // The combined path, not the full path, is returned, so a relative base stays relative.
        return combined;
    }

    /// <summary>
    /// Build comprehensive rollback summary for user
    /// </summary>
    private string BuildRollbackSummary(List<ModulePatchResult> moduleResults, RollbackResult rollbackResult)
    {
        // Modules whose status is none of the three rollback states are counted as rolled back but
        // appear in no group.
        var rolledBackModules = moduleResults.Where(mr => mr.WasRolledBack).ToList();

        if (rolledBackModules.Count == 0)
            return string.Empty;

        // Group by status for clearer reporting
        var successfulRollbacks = rolledBackModules
            .Where(m => m.Status == ModuleStatus.RolledBackSuccessfully)
            .Select(m => m.ModuleName)
            .ToList();

        var warningRollbacks = rolledBackModules
            .Where(m => m.Status == ModuleStatus.RolledBackWithWarning)
            .Select(m => m.ModuleName)
            .ToList();

        var failedRollbacks = rolledBackModules
            .Where(m => m.Status == ModuleStatus.RollbackFailed)
            .Select(m => m.ModuleName)
            .ToList();

        var summaryParts = new List<string>();

        if (successfulRollbacks.Count > 0)
        {
            summaryParts.Add($"Rolled back: {string.Join(", ", successfulRollbacks)}");
        }

        if (warningRollbacks.Count > 0)
        {
            summaryParts.Add($"Files restored (services need attention): {string.Join(", ", warningRollbacks)}");
        }

        if (failedRollbacks.Count > 0)
        {
            summaryParts.Add($"Rollback failed: {string.Join(", ", failedRollbacks)}");
        }

        return summaryParts.Count > 0 ? string.Join("; ", summaryParts) : string.Empty;
    }

    /// <summary>
    /// Check if file is a font file based on extension or path
    /// </summary>
    private bool IsFontFile(string filePath)
    {
        // Matching is case-insensitive; any parent folder whose name contains "font" counts, so
        // every file in such a folder is treated as a font.
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        var directoryName = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty).ToLowerInvariant();

        // Check if in font directory
        var isInFontDirectory = directoryName.Contains("font") || directoryName.Contains("_font");

        // Check common font extensions
        string[] fontExtensions = { ".ttf", ".otf", ".fon", ".ttc", ".woff", ".woff2", ".eot" };
        var hasFontExtension = fontExtensions.Any(ext => fileName.EndsWith(ext));

        return isInFontDirectory || hasFontExtension;
    }

    /// <summary>
    /// Check if exception is file locking-related (ERROR_SHARING_VIOLATION = 0x80070020, ERROR_LOCK_VIOLATION = 0x80070021)
    /// </summary>
    private bool IsFileLockedException(Exception ex)
    {
        // Only IOException is inspected; other exception types are never treated as locks.
        if (ex is not IOException ioEx)
            return false;

        // Windows HRESULT for file in use errors
        var hResult = ioEx.HResult;

        // ERROR_SHARING_VIOLATION = 0x80070020 (file is being used by another process)
        // ERROR_LOCK_VIOLATION = 0x80070021 (file is locked)
        // ERROR_USER_MAPPED_FILE = 0x800700E0 (file has a user-mapped section open)
        return hResult == -2147024864 || // 0x80070020
               hResult == -2147024863 || // 0x80070021
               hResult == -2147024672; // 0x800700E0
    }

    /// <summary>
    /// Log which processes have the specified file loaded as a module
    /// TROUBLESHOOTING: This method is synchronous and can be slow on high-end servers
    /// due to Process.GetProcesses() and Module enumeration overhead.
    /// Exceptions are caught and logged but do not fail the patch installation.
    /// </summary>
    private void LogProcessesUsingFile(string filePath)
    {
        try
        {
            var fileName = Path.GetFileName(filePath);
            _patchLogger.LogInfo("TROUBLESHOOTING: Detecting processes using file: {0}", fileName);
            _logger.LogInformation("Detecting processes that have file loaded: {FilePath}", filePath);

            var processesWithFile = new List<string>();
            var totalProcessesChecked = 0;
            var processesWithThreads = 0;
            var accessDeniedCount = 0;

            // Scan all processes to see which ones have this file loaded as a module
            var allProcesses = Process.GetProcesses();
            // Scans every process on the machine, which can be slow; callers run it off the
            // calling thread.
            totalProcessesChecked = allProcesses.Length;

            foreach (var process in allProcesses)
            {
                try
                {
                    // Skip idle system process
                    if (process.Threads.Count == 0)
                        continue;

                    processesWithThreads++;

                    // Check loaded modules (DLLs and EXEs)
                    var modules = process.Modules;
                    foreach (ProcessModule module in modules)
                    {
                        // Exact path comparison, so a differently formatted path to the same file
                        // will not match.
                        if (module.FileName.Equals(filePath, StringComparison.OrdinalIgnoreCase))
                        {
                            var processInfo = $"  - Process: {process.ProcessName} (PID: {process.Id})";
                            try
                            {
                                processInfo += $", Path: {process.MainModule?.FileName ?? "N/A"}";
                                processInfo +=
                                    $", Started: {process.StartTime:yyyy-MM-dd HH:mm:ss}";
                            }
                            catch
                            {
                                // Ignore access denied errors for process details
                            }

                            processesWithFile.Add(processInfo);
                            _patchLogger.LogWarning(processInfo);
                            _logger.LogWarning("File {FileName} is loaded by process {ProcessName} (PID: {ProcessId})",
                                fileName, process.ProcessName, process.Id);
                            break; // Found it in this process, no need to check other modules
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Access denied or process exited, skip it
                    accessDeniedCount++;
                    // Access-denied and exited processes are counted or skipped; the scan always
                    // continues.
                    continue;
                }
                catch (InvalidOperationException)
                {
                    // Process has exited, skip it
                    continue;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Error checking process for file locks: {Error}", ex.Message);
                }
                finally
                {
                    try
                    {
                        // Every Process from GetProcesses holds a handle, so each is disposed
                        // whether or not it matched.
                        process.Dispose();
                    }
                    catch
                    {
                        // Ignore disposal errors
                    }
                }
            }

            // Summary logging
            _patchLogger.LogInfo("Process scan summary: Checked {0}/{1} processes ({2} access denied)",
                processesWithThreads, totalProcessesChecked, accessDeniedCount);

            // Log summary
            if (processesWithFile.Count > 0)
            {
                _patchLogger.LogWarning("FILE LOCK DETECTED: {0} process(es) have file '{1}' loaded:",
                    processesWithFile.Count, fileName);
                foreach (var p in processesWithFile)
                {
                    _patchLogger.LogWarning(p);
                }

                _patchLogger.LogInfo("END FILE LOCK DETECTION");
            }
            else
            {
                _patchLogger.LogInfo("No processes detected with file '{0}' loaded as a module.", fileName);
                // A module scan only finds mapped images, not ordinary open handles.
                _patchLogger.LogInfo("Note: File may be locked by a file handle (not detected by module scan).");
                _patchLogger.LogInfo("Common causes: File opened for reading/writing, memory-mapped file, or delayed file close.");
                _patchLogger.LogInfo("END FILE LOCK DETECTION");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during process detection for file: {FilePath}", filePath);
            _patchLogger.LogError(ex, "Error detecting processes using file: " + Path.GetFileName(filePath));
        }
    }

    /// <summary>
    /// Async wrapper for LogProcessesUsingFile - runs synchronous code in thread pool to avoid blocking
    /// </summary>
    private async Task LogProcessesUsingFileAsync(string filePath)
    {
        // Runs on the thread pool so the UI thread stays free while the scan runs.
        await Task.Run(() => LogProcessesUsingFile(filePath));
    }

    /// <summary>
    /// Track a file that was skipped during the patch process
    /// </summary>
    private void TrackSkippedFile(string filePath, string reason)
    {
        // The lock lets concurrent writers record skipped files; the log call stays outside the
        // lock.
        lock (_skippedFilesLock)
        {
            _skippedFiles.Add(filePath);
        }

        _patchLogger.LogWarning("SKIPPED FILE: {0} - Reason: {1}", filePath ?? "Unknown File",
            reason ?? "Unknown reason");
    }

    /// <summary>
    /// Write file with automatic retry logic for locked files
    /// </summary>
    private async Task<bool> WriteFileWithRetryAsync(string filePath, byte[] data)
    {
        // Each manual round allows maxAutomaticRetries + 1 writes.
        var maxAutomaticRetries = _fileAutomaticRetries;
        var maxManualRetries = _fileManualRetries;

        // Skip font files entirely - cannot be replaced without system-level changes
        if (IsFontFile(filePath))
        {
            // Font files are never written; returning false tells the caller the file was skipped,
            // not failed.
            TrackSkippedFile(filePath, "Font file skipped (system-protected)");
            _patchLogger.LogInfo("Skipping font file (system-protected): {0}", Path.GetFileName(filePath));
            return false;
        }

        // Track total attempts for better user feedback
        var totalPossibleAttempts = (maxAutomaticRetries + 1) * maxManualRetries;
        var manualAttempt = 1;

        while (manualAttempt <= maxManualRetries)
        {
            var autoRetryCount = 0;

            while (autoRetryCount <= maxAutomaticRetries)
            {
                try
                {
                    await File.WriteAllBytesAsync(filePath, data);

                    if (autoRetryCount > 0 || manualAttempt > 1)
                    {
                        // One-based attempt index across rounds, e.g. round 2, retry 1 with 3
                        // automatic retries gives 1 * 4 + 1 + 1 = 6.
                        var currentAttempt = (manualAttempt - 1) * (maxAutomaticRetries + 1) + autoRetryCount + 1;
                        _patchLogger.LogInfo("File write succeeded on attempt {0}/{1}: {2}", currentAttempt,
                            totalPossibleAttempts, Path.GetFileName(filePath));
                    }

                    return true;
                }
                catch (Exception ex) when (IsFileLockedException(ex))
                {
                    // Same formula as above, for the attempt that just failed.
                    var currentAttempt = (manualAttempt - 1) * (maxAutomaticRetries + 1) + autoRetryCount + 1;

                    // Log which processes have this file loaded (on first auto retry only)
                    if (autoRetryCount == 0)
                    {
                        // Run on thread pool to avoid blocking main thread during manual retry dialog
                        await LogProcessesUsingFileAsync(filePath);
                    }

                    // Non-lock failures go to the handler below and are rethrown at once, without
                    // retrying.
                    if (autoRetryCount < maxAutomaticRetries)
                    {
                        // Automatic retry with 500ms delay
                        _patchLogger.LogWarning("File write attempt {0}/{1} failed: {2}. Retrying in {3}ms... (Manual attempt {4}/{5}, Auto retry {6}/{7})",
                            currentAttempt, totalPossibleAttempts, Path.GetFileName(filePath), 500, manualAttempt,
                            maxManualRetries, autoRetryCount + 1, maxAutomaticRetries + 1);
                        // Fixed 500ms gap between automatic retries; no backoff.
                        await Task.Delay(500);
                    }
                    else
                    {
                        // Automatic retries exhausted, prompt user for manual retry
                        _patchLogger.LogWarning("File write failed after {0} automatic retries: {1}. Manual attempt {2}/{3} completed.",
                            maxAutomaticRetries + 1, Path.GetFileName(filePath), manualAttempt, maxManualRetries);

                        // Check if we have a dialog service (GUI mode) or not (silent mode)
                        if (_fileInUseDialogService == null)
                        {
                            // Silent mode: fail immediately without prompting
                            _patchLogger.LogInfo("Silent mode detected: No dialog service available");
                            // Without a dialog service no prompt is shown, so the first exhausted
                            // round ends the write and the caller rolls back.
                            _patchLogger.LogError(ex, $"File remains locked after {currentAttempt} retry attempts in silent mode: {filePath}");
                            throw new IOException($"File '{filePath}' remains locked after {currentAttempt} automatic retry attempts. " +
                                                $"Process may still be using this file. Installation will be rolled back.", ex);
                        }

                        // GUI mode: prompt user for manual retry
                        if (manualAttempt >= maxManualRetries)
                        {
                            _patchLogger.LogError(ex, $"File remains locked after all {maxManualRetries} manual attempts with {maxAutomaticRetries + 1} automatic retries each: {filePath}");
                            throw new IOException($"File '{filePath}' remains locked after {maxManualRetries} manual retry attempts. " +
                                                $"Please ensure the file is not in use and try again.", ex);
                        }

                        var shouldRetry = await _fileInUseDialogService.ShowFileInUseDialogAsync(
                            filePath,
                            manualAttempt,
                            maxManualRetries,
                            $"The file could not be updated after {maxAutomaticRetries} automatic retry attempts.");

                        if (shouldRetry)
                        {
                            _patchLogger.LogInfo("User chose to manually retry file operation: {0}", filePath);
                            // Leaving the inner loop starts the next manual round with a fresh set
                            // of automatic retries.
                            break; // Break out of auto-retry loop to manual retry
                        }
                        else
                        {
                            // User cancelled, abort installation entirely
                            _patchLogger.LogError(new Exception("User cancelled patch installation when file " + filePath + " failed to update"), "User cancelled installation");
                            // Declining the dialog throws, which aborts the whole installation
                            // rather than skipping this file.
                            throw new IOException($"Patch installation cancelled by user. File '{filePath}' is in use and cannot be updated.");
                        }
                    }
                }
                catch (Exception ex) when (!IsFileLockedException(ex))
                {
                    _patchLogger.LogError(ex, $"File write failed with non-lock exception: {filePath}");
                    throw;
                }

                autoRetryCount++;
            }

            manualAttempt++;
        }

        // This should not be reached, but just in case
        _patchLogger.LogError(new Exception($"Unexpected exit from retry loop for file: {filePath}"), "Unexpected error");
        // Reached only if maxManualRetries is zero or less, since every other path returns or
        // throws.
        throw new IOException($"Unexpected error while writing file: {filePath}");
    }
}
