using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Patch engine that applies file changes with retry handling for locked files.
    /// </summary>
    public sealed partial class PatchEngine : IDisposable
    {
        /// <summary>
        /// Executes a file operation that returns a stream with comprehensive retry logic.
        /// Uses nested retry loops: automatic retries with exponential backoff first,
        /// then manual retries if user chooses to retry after giving previous processes time to close.
        /// </summary>
        /// <param name="filePath">Path to the file being accessed</param>
        /// <param name="operation">The file operation to perform</param>
        /// <param name="operationName">Name of the operation for logging</param>
        /// <returns>True if operation succeeded, false if skipped</returns>
        private async Task<bool> ExecuteFileStreamOperationWithRetryAsync(
            string filePath,
            Func<Task> operation,
            string operationName)
        {
            var maxAutomaticRetries = _fileAutomaticRetries;
            var maxManualRetries = _fileManualRetries;

            // Early exit for protected system files
            if (IsFontFile(filePath))
            {
                _patchLogger.LogInfo("Skipping font file (system-protected): {0}", Path.GetFileName(filePath));
                TrackSkippedFile(filePath, "Font file - typically locked by Windows");
                return false;
            }

            // Each manual round makes one first try plus maxAutomaticRetries retries. For example,
            // 3 automatic and 2 manual retries give 4 * 2 = 8 attempts. If maxManualRetries is
            // zero, the outer loop never runs and the method ends at the final throw.
            var totalPossibleAttempts = (maxAutomaticRetries + 1) * maxManualRetries;

            for (int manualAttempt = 1; manualAttempt <= maxManualRetries; manualAttempt++)
            {
                // Phase 1: Automatic retries with exponential backoff
                for (int autoRetryCount = 0; autoRetryCount <= maxAutomaticRetries; autoRetryCount++)
                {
                    try
                    {
                        await operation();

                        // Success on the very first try is not logged, so that the common case
                        // stays quiet.
                        if (autoRetryCount > 0 || manualAttempt > 1)
                        {
                            // Flattens the two loop counters into a single one-based attempt
                            // number. With 3 automatic retries (4 tries per round), success in
                            // manual round 2 on auto retry 1 gives 1*4 + 1 + 1 = 6.
                            var successAttempt = ((manualAttempt - 1) * (maxAutomaticRetries + 1)) + autoRetryCount + 1;
                            _patchLogger.LogInfo(
                                "File {0} succeeded on attempt {1}/{2}: {3}",
                                operationName, successAttempt, totalPossibleAttempts, Path.GetFileName(filePath));
                        }
                        return true;
                    }
                    catch (Exception ex) when (IsFileLockedException(ex))
                    {
                        // Uses the same flattening as the success count. It is reported in logs
                        // and in the silent-mode message as the number of attempts made so far.
                        var currentAttempt = ((manualAttempt - 1) * (maxAutomaticRetries + 1)) + autoRetryCount + 1;

                        // Log locking processes on the first failure of each manual attempt
                        if (autoRetryCount == 0)
                        {
                            await LogProcessesUsingFileAsync(filePath);
                        }

                        // Automatic retry with exponential backoff
                        if (autoRetryCount < maxAutomaticRetries)
                        {
                            // Doubles from 500 ms on each automatic retry. With three automatic
                            // retries the waits are 500, 1000 and 2000 ms, and there is no wait
                            // after the final try of a manual round.
                            var delayMs = 500 * (int)Math.Pow(2, autoRetryCount);
                            _patchLogger.LogWarning(
                                "File {0} attempt {1}/{2} failed: {3}. Retrying in {4}ms with exponential backoff... (Manual attempt {5}/{6}, Auto retry {7}/{8})",
                                operationName, currentAttempt, totalPossibleAttempts, Path.GetFileName(filePath), delayMs,
                                manualAttempt, maxManualRetries, autoRetryCount + 1, maxAutomaticRetries + 1);
                            await Task.Delay(delayMs);
                            continue;
                        }

                        // All automatic retries exhausted for this manual attempt
                        _logger.LogWarning("File {Operation} failed after {Attempts} automatic retries: {File}",
                            operationName, maxAutomaticRetries + 1, filePath);

                        // If no dialog service available, fail automatic installation immediately
                        if (_fileInUseDialogService == null)
                        {
                            _patchLogger.LogInfo("Silent mode detected: No dialog service available");
                            _patchLogger.LogError(ex, $"File {operationName} failed after {currentAttempt} retry attempts in silent mode: {filePath}");
                            throw new IOException($"File '{filePath}' remains locked after {currentAttempt} automatic retry attempts. " +
                                                  $"Process may still be using this file. Installation will be rolled back.", ex);
                        }

                        // If this is the last manual attempt, fail
                        if (manualAttempt >= maxManualRetries)
                        {
                            _patchLogger.LogError(ex, $"File {operationName} failed after all {maxManualRetries} manual attempts with {maxAutomaticRetries + 1} automatic retries each: {filePath}");
                            throw new IOException($"File '{filePath}' remains locked after {maxManualRetries} manual retry attempts. Please ensure the file is not in use and try again.", ex);
                        }

                        // Show FileInUse dialog for manual retry
                        var shouldRetry = await _fileInUseDialogService.ShowFileInUseDialogAsync(
                            filePath, manualAttempt, maxManualRetries,
                            $"The file {operationName} could not be completed after {maxAutomaticRetries + 1} automatic retry attempts with exponential backoff.");

                        if (shouldRetry)
                        {
                            _patchLogger.LogInfo("User chose to manually retry file operation: {0}", filePath);
                            // Leaves only the inner loop. The outer loop then starts the next
                            // manual round with autoRetryCount back at zero, so the locking
                            // processes are logged again and the full backoff sequence repeats.
                            break; // Break out of automatic retry loop to start next manual attempt
                        }
                        else
                        {
                            // User chose to cancel
                            _patchLogger.LogError(new Exception($"User cancelled patch installation when file {operationName} failed: {filePath}"), "User cancelled installation");
                            // Thrown as an IOException from inside the catch block. The sibling
                            // non-IOException catch never sees it, so it goes straight to the
                            // caller.
                            throw new IOException($"Patch installation cancelled by user. File '{filePath}' {operationName} cannot be completed."); // Propagate cancellation
                        }
                    }
                    catch (Exception ex) when (ex is not IOException)
                    {
                        _patchLogger.LogError(ex, $"Unexpected error during file {operationName}: {filePath}");
                        throw;
                    }
                }
            }

            // This should never be reached due to exception handling above
            _patchLogger.LogError(new Exception($"Unexpected exit from retry loop for file {operationName}: {filePath}"), "Unexpected error");
            throw new IOException($"Unexpected error during file {operationName}: {filePath}");
        }

        /// <summary>
        /// Executes a File.Replace operation with comprehensive retry logic.
        /// Uses nested retry loops: automatic retries with exponential backoff first,
        /// then manual retries if user chooses to retry after giving previous processes time to close.
        /// </summary>
        /// <param name="sourceFileName">Temporary file path</param>
        /// <param name="destinationFileName">Target file path</param>
        /// <param name="logicalFileName">Logical file name for logging</param>
        /// <returns>True if File.Replace succeeded, false if skipped</returns>
        private async Task<bool> ExecuteFileReplaceOperationWithRetryAsync(
            string sourceFileName,
            string destinationFileName,
            string logicalFileName)
        {
            var maxAutomaticRetries = _fileAutomaticRetries;
            var maxManualRetries = _fileManualRetries;

            // Early exit for protected system files
            if (IsFontFile(destinationFileName))
            {
                _patchLogger.LogInfo("Skipping font file modification (system-protected): {0}", Path.GetFileName(destinationFileName));
                TrackSkippedFile(destinationFileName, "Font file - typically locked by Windows");
                return false;
            }

            var totalPossibleAttempts = (maxAutomaticRetries + 1) * maxManualRetries;

            _patchLogger.LogDebug("Starting File.Replace with retry for: {0} (temp: {1})",
                Path.GetFileName(destinationFileName), Path.GetFileName(sourceFileName));

            for (int manualAttempt = 1; manualAttempt <= maxManualRetries; manualAttempt++)
            {
                // Phase 1: Automatic retries with exponential backoff
                for (int autoRetryCount = 0; autoRetryCount <= maxAutomaticRetries; autoRetryCount++)
                {
                    try
                    {
                        // Force garbage collection and finalization on retry attempts to release any lingering file handles
                        if (autoRetryCount > 0)
                        {
                            _patchLogger.LogDebug("Forcing garbage collection before File.Replace attempt {0}", autoRetryCount + 1);
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect(); // Second collection to clean up any newly finalized objects
                        }

                        // Passing null as the backup path means no backup copy of the replaced
                        // file is kept. The source file is consumed by a successful replace.
                        File.Replace(sourceFileName, destinationFileName, null);

                        if (autoRetryCount > 0 || manualAttempt > 1)
                        {
                            var successAttempt = ((manualAttempt - 1) * (maxAutomaticRetries + 1)) + autoRetryCount + 1;
                            _patchLogger.LogInfo(
                                "File.Replace succeeded on attempt {0}/{1}: {2}",
                                successAttempt, totalPossibleAttempts, Path.GetFileName(destinationFileName));
                        }
                        return true;
                    }
                    catch (Exception ex) when (IsFileLockedException(ex) || ex is UnauthorizedAccessException)
                    {
                        var currentAttempt = ((manualAttempt - 1) * (maxAutomaticRetries + 1)) + autoRetryCount + 1;

                        // Log locking processes on the first failure of each manual attempt
                        if (autoRetryCount == 0)
                        {
                            await LogProcessesUsingFileAsync(destinationFileName);
                        }

                        // Automatic retry with exponential backoff and increased patience for stubborn file locks
                        if (autoRetryCount < maxAutomaticRetries)
                        {
                            // Same doubling as the stream path: retry n waits 500 * 2^n ms. With
                            // three retries that adds up to 3.5 seconds of waiting per manual
                            // round.
                            var delayMs = 500 * (int)Math.Pow(2, autoRetryCount);
                            _patchLogger.LogWarning(
                                "File.Replace attempt {0}/{1} failed for: {2}. Retrying in {3}ms with exponential backoff and GC... (Manual attempt {4}/{5}, Auto retry {6}/{7})",
                                currentAttempt, totalPossibleAttempts, Path.GetFileName(destinationFileName), delayMs,
                                manualAttempt, maxManualRetries, autoRetryCount + 1, maxAutomaticRetries + 1);
                            await Task.Delay(delayMs);
                            continue;
                        }

                        // All automatic retries exhausted for this manual attempt
                        _logger.LogWarning("File.Replace failed after {Attempts} automatic retries: {File}",
                            maxAutomaticRetries + 1, destinationFileName);

                        // If no dialog service available, fail automatic installation immediately
                        if (_fileInUseDialogService == null)
                        {
                            _patchLogger.LogInfo("Silent mode detected: No dialog service available");
                            _patchLogger.LogError(ex, $"File.Replace failed after {currentAttempt} retry attempts in silent mode: {destinationFileName}");
                            throw new IOException($"File '{destinationFileName}' remains locked after {currentAttempt} automatic retry attempts. " +
                                                  $"Process may still be using this file. Installation will be rolled back.", ex);
                        }

                        // If this is the last manual attempt, fail
                        if (manualAttempt >= maxManualRetries)
                        {
                            _patchLogger.LogError(ex, $"File.Replace failed after all {maxManualRetries} manual attempts with {maxAutomaticRetries + 1} automatic retries each: {destinationFileName}");
                            throw new IOException($"File '{destinationFileName}' remains locked after {maxManualRetries} manual retry attempts. Please ensure the file is not in use and try again.", ex);
                        }

                        // Show FileInUse dialog for manual retry
                        var shouldRetry = await _fileInUseDialogService.ShowFileInUseDialogAsync(
                            destinationFileName, manualAttempt, maxManualRetries,
                            $"The file replacement (File.Replace) could not be completed after {maxAutomaticRetries + 1} automatic retry attempts with exponential backoff and garbage collection.");

                        if (shouldRetry)
                        {
                            _patchLogger.LogInfo("User chose to manually retry File.Replace operation: {0}", destinationFileName);
                            // Starts a fresh manual round. Automatic retries, waits and forced
                            // collections all start over from the first try.
                            break; // Break out of automatic retry loop to start next manual attempt
                        }
                        else
                        {
                            // User chose to cancel
                            _patchLogger.LogError(new Exception($"User cancelled patch installation when File.Replace failed: {destinationFileName}"), "User cancelled installation");
                            throw new IOException($"Patch installation cancelled by user. File '{destinationFileName}' cannot be replaced."); // Propagate cancellation
                        }
                    }
                    catch (Exception ex) when (ex is not IOException)
                    {
                        _patchLogger.LogError(ex, $"Unexpected error during File.Replace: {destinationFileName}");
                        throw;
                    }
                }
            }

            // This should never be reached due to exception handling above
            _patchLogger.LogError(new Exception($"Unexpected exit from retry loop for File.Replace: {destinationFileName}"), "Unexpected error");
            throw new IOException($"Unexpected error during File.Replace: {destinationFileName}");
        }

        /// <summary>
        /// Cancels the current operation
        /// </summary>
        public void Cancel()
        {
            _logger.LogWarning("Patch operation cancelled by user");
            // Signals the engine's shared cancellation source. The retry loops shown here do not
            // observe it.
            _cancellationSource.Cancel();
        }
    }
}
