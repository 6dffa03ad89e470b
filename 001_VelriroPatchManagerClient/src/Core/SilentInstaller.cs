/*
 * Runs a console-only patch installation and turns its outcome into a process exit code. RunAsync
 * first checks that embedded patch data can be opened, then creates the backup path's parent
 * directory if needed. It then gets a silent-mode patch engine from ServiceContainer and streams
 * the patch, printing each progress message. Finally it prints either a summary or the errors and
 * rollback status. Each failure point has its own handler that returns a matching ExitCodes value,
 * and an outer catch maps anything else to GeneralFailure. Every return path prints the same
 * framed exit-code banner through WriteExitCode, so scripts and humans read one consistent final
 * line.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Handles silent (console-only) installation without GUI
/// Returns standardized exit codes for automation integration
/// </summary>
public sealed class SilentInstaller
{
    /// <summary>
    /// Parsed command-line options; only BackupPath and LogPath are read in this class.
    /// </summary>
    private readonly CommandLineOptions _options;
    /// <summary>
    /// Never null after construction: without a supplied logger, the NullLogger singleton discards
    /// messages, so later logging calls need no null checks.
    /// </summary>
    private readonly ILogger<SilentInstaller> _logger;

    /// <summary>
    /// Initializes a new instance of SilentInstaller
    /// </summary>
    /// <param name="options">Command-line options parsed from arguments</param>
    /// <param name="logger">Logger instance</param>
    public SilentInstaller(CommandLineOptions options, ILogger<SilentInstaller>? logger = null)
    {
        // A null options argument fails at construction, not later inside RunAsync.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SilentInstaller>.Instance;
    }

    /// <summary>
    /// Execute the silent installation process
    /// </summary>
    /// <returns>Exit code indicating success or failure type</returns>
    public async Task<int> RunAsync()
    {
        // Catches whatever the step handlers below do not, including failures from engine creation
        // or ApplyPatchStreamingAsync, and reports them as GeneralFailure.
        try
        {
            WriteHeader();

            // Step 1: Validate patch data is available
            WriteInfo("Loading patch data...");
            // Any exception here returns PatchValidationFailed before a backup directory or engine
            // is touched. This includes the InvalidOperationException thrown for missing data.
            try
            {
                // Opens the embedded stream only to read its length; nothing is extracted at this
                // step.
                var patchDataSize = ValidatePatchDataAvailable();
                WriteSuccess($"Loaded patch data successfully ({FormatBytes(patchDataSize)})");
            }
            catch (Exception ex)
            {
                WriteError($"Failed to load patch data: {ex.Message}");
                Console.WriteLine();
                Console.WriteLine("================================================================================");
                WriteExitCode(ExitCodes.PatchValidationFailed);
                Console.WriteLine("================================================================================");
                Console.WriteLine();
                return ExitCodes.PatchValidationFailed;
            }

            // Step 2: Create backup directory if needed
            if (!string.IsNullOrWhiteSpace(_options.BackupPath))
            {
                try
                {
                    // BackupPath is treated as a path whose parent must exist. For example,
                    // "D:\Backups\run1" yields "D:\Backups" to create, and "run1" itself is left
                    // to the engine. A bare name like "run1" gives an empty directory, so nothing
                    // is created.
                    var backupDir = Path.GetDirectoryName(_options.BackupPath);
                    if (!string.IsNullOrEmpty(backupDir) && !Directory.Exists(backupDir))
                    {
                        // CreateDirectory also creates any missing intermediate directories.
                        Directory.CreateDirectory(backupDir);
                    }
                }
                catch (Exception ex)
                {
                    WriteError($"Failed to create backup directory: {ex.Message}");
                    Console.WriteLine();
                    Console.WriteLine("================================================================================");
                    WriteExitCode(ExitCodes.BackupFailed);
                    Console.WriteLine("================================================================================");
                    Console.WriteLine();
                    return ExitCodes.BackupFailed;
                }
            }

            // Step 3: Create PatchEngine in silent mode
            WriteInfo("Initializing silent mode installation with 5 automatic retries per operation...");

            // The engine is obtained from the shared container, not built here; silent mode is the
            // only setting passed in.
            var patchEngine = ServiceContainer.GetPatchEngine(isSilentMode: true);
            _logger.LogInformation("PatchEngine configured for SILENT MODE operation");

            // Step 4: Create progress reporter for console output
            var progress = new Progress<PatchProgress>(update =>
            {
                // Progress<T> runs this handler through the SynchronizationContext captured at
                // construction, or the thread pool when none exists. Lines are therefore printed
                // asynchronously, not inside the engine's Report call.
                WriteProgress(update.Message);
            });

            // Step 5: Apply patch with progress reporting
            WriteInfo("Starting patch installation...");
            // A null BackupPath is shown as "Default", while the same null is passed to the engine
            // as backupLocation.
            WriteInfo($"Backup location: {_options.BackupPath ?? "Default"}");
            WriteInfo("Retry strategy: 5 automatic attempts per file/service operation");
            WriteInfo("Font files will be skipped automatically (system-protected)");
            Console.WriteLine();

            // A backup is always requested; only its location depends on the options.
            var result = await patchEngine.ApplyPatchStreamingAsync(
                createBackup: true,
                backupLocation: _options.BackupPath,
                progress: progress);

            // Step 6: Report final result and determine exit code
            Console.WriteLine();
            // IsSuccess alone picks the branch; the Errors list may still hold entries on success,
            // as the skipped-file check below relies on.
            if (result.IsSuccess)
            {
                WriteSuccess("Patch installation completed successfully!");
                Console.WriteLine();

                // Show summary
                WriteSummary(result);

                // Check if any files were skipped
                var skippedFiles = result.Errors.Any(e => e.Message != null && e.Message.Contains("skipped", StringComparison.OrdinalIgnoreCase));
                // True when any error message contains "skipped" in any letter case. Such entries
                // only add a note and never change the Success exit code.
                if (skippedFiles)
                {
                    Console.WriteLine();
                    WriteInfo("Note: Some files were skipped (typically font files). This is normal and expected.");
                }

                Console.WriteLine();
                Console.WriteLine("================================================================================");
                WriteExitCode(ExitCodes.Success);
                Console.WriteLine("================================================================================");
                Console.WriteLine();
                return ExitCodes.Success;
            }
            else
            {
                WriteError("Patch installation failed!");
                WriteError($"Error: {result.Message}");
                Console.WriteLine();

                // Show detailed errors
                if (result.Errors.Count > 0)
                {
                    // Each error is written to the console and also logged with its module, using
                    // "N/A" when the module is null.
                    WriteError("Errors:");
                    foreach (var error in result.Errors)
                    {
                        WriteError($"  [{error.ErrorCode}] {error.Message}");
                        _logger.LogError("Error Detail - Code: {ErrorCode}, Message: {Message}, Module: {Module}",
                            error.ErrorCode, error.Message, error.Module ?? "N/A");
                    }
                }

                // Show rollback result if available
                if (result.RollbackResult != null)
                {
                    Console.WriteLine();
                    WriteInfo("=== Rollback Status ===");
                    WriteInfo($"  Files Restored: {result.RollbackResult.FilesRestored}");
                    // Zero counts and empty service lists are not printed, so only rollback
                    // problems appear in red.
                    if (result.RollbackResult.FilesFailedToRestore > 0)
                    {
                        WriteError($"  Files Failed to Restore: {result.RollbackResult.FilesFailedToRestore}");
                    }
                    if (result.RollbackResult.ServicesFailedToStop.Count > 0)
                    {
                        WriteError($"  Services Failed to Stop: {string.Join(", ", result.RollbackResult.ServicesFailedToStop)}");
                    }
                    if (result.RollbackResult.ServicesFailedToStart.Count > 0)
                    {
                        WriteError($"  Services Failed to Start: {string.Join(", ", result.RollbackResult.ServicesFailedToStart)}");
                    }
                    Console.WriteLine();

                    // The final rollback verdict comes from IsFullySuccessful, not from the counts
                    // printed above it.
                    if (result.RollbackResult.IsFullySuccessful)
                    {
                        WriteSuccess("  Rollback completed successfully - system restored to previous state");
                    }
                    else
                    {
                        WriteError("  Rollback completed with issues - manual intervention may be required");
                    }
                }

                // Show log location
                var logDir = _options.LogPath ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Logs",
                    "PatchLogs");
                Console.WriteLine();
                // With no LogPath, the path shown is a fixed set of subfolders under
                // CommonApplicationData. The same fallback is built again in the outer catch and
                // in WriteSummary.
                WriteInfo($"Detailed logs available at: {logDir}");

                // Determine exit code
                var exitCode = DetermineExitCode(result);
                // The exit code is decided before the banner so the printed code and the returned
                // value match.
                Console.WriteLine();
                Console.WriteLine("================================================================================");
                WriteExitCode(exitCode);
                Console.WriteLine("================================================================================");
                Console.WriteLine();
                return exitCode;
            }
        }
        catch (Exception ex)
        {
            WriteError($"Unexpected error: {ex.Message}");
            // Logs the exception object with its stack first. The following calls repeat type,
            // stack trace and inner-exception details as separate structured fields.
            _logger.LogError(ex, "Unexpected error during silent installation");

            // Log full exception details for debugging
            _logger.LogError("Exception Type: {ExceptionType}", ex.GetType().FullName);
            _logger.LogError("Stack Trace: {StackTrace}", ex.StackTrace);
            if (ex.InnerException != null)
            {
                // Only the direct inner exception is logged; deeper nested exceptions are not
                // walked.
                _logger.LogError("Inner Exception: {InnerException}", ex.InnerException.Message);
                _logger.LogError("Inner Exception Type: {InnerExceptionType}", ex.InnerException.GetType().FullName);
            }

            // Show log location
            var logDir = _options.LogPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VelriroPatchManager",
                "Logs",
                "PatchLogs");
            Console.WriteLine();
            WriteInfo($"Detailed logs available at: {logDir}");

            Console.WriteLine();
            Console.WriteLine("================================================================================");
            // Reached only for exceptions not handled by the step-specific catches above.
            WriteExitCode(ExitCodes.GeneralFailure);
            Console.WriteLine("================================================================================");
            Console.WriteLine();
            return ExitCodes.GeneralFailure;
        }
    }

    /// <summary>
    /// Validate patch data is available and return total size without extracting
    /// </summary>
    /// <returns>Total size of patch data in bytes</returns>
    private long ValidatePatchDataAvailable()
    {
        // Validate by checking if patch data can be opened
        using var patchStream = EmbeddedDataLoader.OpenPatchDataStream(_logger);

        // A null stream is turned into an exception so RunAsync's step-one catch reports it like
        // any other load failure. A stream that cannot seek would throw NotSupportedException from
        // Length and land in the same catch.
        if (patchStream == null)
        {
            throw new InvalidOperationException(
                "Patch data not found in executable. " +
                "This executable may not contain embedded patch data or the data may be corrupted.");
        }

        // Return stream length
        return patchStream.Length;
    }

    /// <summary>
    /// Determine appropriate exit code based on patch result
    /// </summary>
    private int DetermineExitCode(PatchResult result)
    {
        // Check for specific error conditions based on message and errors
        if (!string.IsNullOrEmpty(result.Message) && result.Message.Contains("AND rollback failed", StringComparison.OrdinalIgnoreCase))
        {
            // This check runs before any error-code mapping, so a failed rollback outranks every
            // per-error code. It matches the substring "AND rollback failed" in the result message,
            // ignoring case.
            return ExitCodes.RollbackFailed;
        }

        // Only the first error decides the code, and later errors are ignored. For example, errors
        // [BACKUP_FAILED, SERVICE_CONTROL_FAILED] give BackupFailed. MODULE_NOT_FOUND and
        // VERSION_INCOMPATIBLE both map to ModuleDetectionFailed, and any other code, including
        // null, falls to PatchApplicationFailed.
        if (result.Errors.Count > 0)
        {
            var firstError = result.Errors[0];

            // Map error codes to exit codes
            return firstError.ErrorCode switch
            {
                "MODULE_NOT_FOUND" => ExitCodes.ModuleDetectionFailed,
                "VERSION_INCOMPATIBLE" => ExitCodes.ModuleDetectionFailed,
                "BACKUP_FAILED" => ExitCodes.BackupFailed,
                "SERVICE_CONTROL_FAILED" => ExitCodes.ServiceControlFailed,
                "INSUFFICIENT_PERMISSIONS" => ExitCodes.InsufficientPermissions,
                "DISK_SPACE_INSUFFICIENT" => ExitCodes.InsufficientDiskSpace,
                _ => ExitCodes.PatchApplicationFailed
            };
        }

        // Default to patch application failure for unspecified errors
        return ExitCodes.PatchApplicationFailed;
    }

    /// <summary>
    /// Write installation summary to console
    /// </summary>
    private void WriteSummary(PatchResult result)
    {
        WriteInfo("Installation Summary:");
        // Seconds use one decimal place, e.g. a duration of 83.46 seconds prints "83.5".
        WriteInfo($"  Duration: {result.Duration.TotalSeconds:F1} seconds");
        // Counts every entry in ModuleResults, whatever its IsSuccess value.
        WriteInfo($"  Modules updated: {result.ModuleResults.Count}");

        foreach (var module in result.ModuleResults)
        {
            Console.WriteLine();
            WriteInfo($"  Module: {module.ModuleName}");
            WriteInfo($"    Status: {(module.IsSuccess ? "Success" : "Failed")}");
            WriteInfo($"    Files: {module.FilesAdded} added, {module.FilesModified} modified, {module.FilesDeleted} deleted");
            WriteInfo($"    Directories: {module.DirectoriesAdded} added, {module.DirectoriesModified} modified, {module.DirectoriesDeleted} deleted");
        }

        // Backup details are shown only when the engine returned BackupInfo.
        if (result.BackupInfo != null)
        {
            Console.WriteLine();
            WriteInfo($"  Backup created at: {result.BackupInfo.BackupLocation}");
            WriteInfo($"  Backup size: {FormatBytes(result.BackupInfo.TotalSize)}");
            WriteInfo($"  Files backed up: {result.BackupInfo.BackedUpFiles.Count}");
        }

        var logDir = _options.LogPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VelriroPatchManager",
            "Logs",
            "PatchLogs");
        Console.WriteLine();
        WriteInfo($"Detailed logs: {logDir}");
    }

    /// <summary>
    /// Write header to console
    /// </summary>
    private void WriteHeader()
    {
        // Printed before any step runs, so the header also precedes an early validation failure.
        Console.WriteLine();
        Console.WriteLine("================================================================================");
        Console.WriteLine("  GarriZo Manager");
        Console.WriteLine("  Version 1.0.0");
        Console.WriteLine("================================================================================");
        Console.WriteLine();
    }

    /// <summary>
    /// Write info message to console
    /// </summary>
    private void WriteInfo(string message)
    {
        // Saves and restores the foreground color so later plain Console.WriteLine output keeps
        // the prior color. WriteSuccess, WriteError, WriteProgress and WriteExitCode follow the
        // same pattern.
        var oldColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine($"[INFO] {message}");
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Write success message to console
    /// </summary>
    private void WriteSuccess(string message)
    {
        var oldColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"[SUCCESS] {message}");
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Write error message to console
    /// </summary>
    private void WriteError(string message)
    {
        var oldColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"[ERROR] {message}");
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Write progress message to console
    /// </summary>
    private void WriteProgress(string message)
    {
        var oldColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine($"[PROGRESS] {message}");
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Format bytes to human-readable string
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        // 1,572,864 becomes 1536 KB, then 1.5 MB, printed "1.50 MB" with N2 culture formatting.
        // Larger values stay in TB, e.g. "2,048.00 TB". Negative input skips the loop and prints
        // in B.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:N2} {sizes[order]}";
    }

    /// <summary>
    /// Write exit code description to console with color
    /// </summary>
    private void WriteExitCode(int exitCode)
    {
        var oldColor = Console.ForegroundColor;
        // Description and colour come from one table so the printed text and its success flag stay
        // paired per code.
        var (description, isSuccess) = GetExitCodeDescription(exitCode);

        Console.ForegroundColor = isSuccess ? ConsoleColor.Green : ConsoleColor.Red;
        Console.WriteLine($"EXIT CODE: {exitCode} - {description}");
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Get exit code description and success status
    /// </summary>
    private static (string description, bool isSuccess) GetExitCodeDescription(int exitCode)
    {
        // Only Success is marked as success, so every other code prints in red. A value with no
        // case, such as an unmapped integer, prints "Unknown Exit Code" followed by the number.
        return exitCode switch
        {
            ExitCodes.Success => ("Success - Patch applied successfully", true),
            ExitCodes.GeneralFailure => ("General Failure - Unspecified error occurred", false),
            ExitCodes.InvalidArguments => ("Invalid Arguments - Invalid command-line arguments provided", false),
            ExitCodes.PatchValidationFailed => ("Patch Validation Failed - Corrupt or invalid patch data", false),
            ExitCodes.ModuleDetectionFailed => ("Module Detection Failed - No compatible modules found", false),
            ExitCodes.BackupFailed => ("Backup Failed - Unable to create backup", false),
            ExitCodes.PatchApplicationFailed => ("Patch Application Failed - Unable to apply patch", false),
            ExitCodes.ServiceControlFailed => ("Service Control Failed - Unable to stop/start services", false),
            ExitCodes.InsufficientPermissions => ("Insufficient Permissions - Administrator privileges required", false),
            ExitCodes.Cancelled => ("Cancelled - Operation cancelled by user", false),
            ExitCodes.InsufficientDiskSpace => ("Insufficient Disk Space - Not enough disk space for backup or patch", false),
            ExitCodes.RollbackFailed => ("Rollback Failed - Patch failed AND rollback failed", false),
            _ => ($"Unknown Exit Code - {exitCode}", false)
        };
    }
}
