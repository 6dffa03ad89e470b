/*
 * Writes a patch session's log to one Serilog text file. The constructor picks a directory, names
 * the file from local time plus a short session ID, configures the sink and writes a header block.
 * Each Log* method then turns one kind of patch event into formatted lines at a fitting level,
 * replacing null values with placeholder text. LogFileOperation also records successful file
 * changes in a list under a lock, and GenerateSummaryReport counts those records later. Dispose
 * closes the underlying logger.
 */
using System.Text;
using Velriro.PatchManager.Shared.Models;
using Serilog;

namespace Velriro.PatchManager.Client.Core;

public sealed class PatchLogger : IPatchLogger, IDisposable
{
    private readonly Serilog.Core.Logger _logger;
    private readonly string _logFilePath;
    private readonly string _sessionId;
    private readonly DateTime _sessionStartTime;
    /// <summary>
    /// Guards _logBuffer, which LogFileOperation adds to and GenerateSummaryReport reads, possibly
    /// from different threads.
    /// </summary>
    private readonly object _lockObject = new();
    private readonly Dictionary<string, object?> _contextData;
    private readonly List<string> _logBuffer;
    
    /// <summary>
    /// With a null argument the directory falls back to a fixed folder under the common application
    /// data path; any given path is used as is.
    /// </summary>
    public PatchLogger(string? logDirectory = null)
    {
        // Generate unique session ID
        _sessionId = Guid.NewGuid().ToString("N")[..8];
        // UTC start time, used for the header and for the elapsed time in GenerateSummaryReport;
        // the file name below uses local time instead.
        _sessionStartTime = DateTime.UtcNow;
        _contextData = new Dictionary<string, object?>();
        _logBuffer = new List<string>();
        
        // Create log directory in ProgramData for system-wide access, unless one is given (/log:)
        logDirectory ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VelriroPatchManager", "Logs", "PatchLogs");
            
        // Creates any missing parent folders, does nothing if the folder already exists, and
        // throws if it cannot be created, which aborts construction.
        Directory.CreateDirectory(logDirectory);
        
        // Use timestamp and session ID in filename for uniqueness
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Gives names like patch_<yyyyMMdd_HHmmss>_<8 hex>.log, so two sessions started in the
        // same second still get different files unless their IDs collide.
        _logFilePath = Path.Combine(logDirectory, $"patch_{timestamp}_{_sessionId}.log");
          // Configure Serilog with enhanced formatting for .NET 8
        _logger = new LoggerConfiguration()
            .MinimumLevel.Verbose() // Capture everything
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: _logFilePath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 100 * 1024 * 1024, // 100MB
                retainedFileCountLimit: 10,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1))
            .CreateLogger();
            
        // Must run last because the header prints _logFilePath and writes through _logger, and
        // both are assigned above.
        WriteSessionHeader();
    }

    public string LogFilePath => _logFilePath;

    public string SessionId => _sessionId;

      private void WriteSessionHeader()
    {
        // The header is built as one multi-line string and sent as a single Information event, so
        // it appears as one block after one timestamp prefix.
        var header = new StringBuilder();
        header.AppendLine("========================================================================");
        header.AppendLine("GARRIZO MANAGER - SESSION LOG");
        header.AppendLine("========================================================================");
        header.AppendLine($"Session ID:        {_sessionId}");
        header.AppendLine($"Start Time:        {_sessionStartTime:yyyy-MM-dd HH:mm:ss.fff zzz}");
        header.AppendLine($"Machine Name:      {Environment.MachineName}");
        header.AppendLine($"User Name:         {Environment.UserName}");
        header.AppendLine($"OS Version:        {Environment.OSVersion}");
        header.AppendLine($"CLR Version:       {Environment.Version}");
        header.AppendLine($"Process ID:        {System.Diagnostics.Process.GetCurrentProcess().Id}");
        header.AppendLine($"64-Bit Process:    {Environment.Is64BitProcess}");
        header.AppendLine($"Working Directory: {Environment.CurrentDirectory}");
        header.AppendLine($"Log File Path:     {_logFilePath}");
        header.AppendLine("========================================================================");
        
        _logger.Information(header.ToString());
    }
      /// <summary>
      /// Prints a banner, the patch metadata and one line per target module with its compatible
      /// version range; a null Version, Description or range bound becomes "N/A".
      /// </summary>
      public void LogPatchStart(PatchConfiguration config, string? backupLocation)
    {
        _logger.Information("");
        _logger.Information("================================================================================");
        _logger.Information("                       PATCH INSTALLATION STARTED                               ");
        _logger.Information("================================================================================");
        _logger.Information("");
        _logger.Information("PATCH INFORMATION:");
        _logger.Information("   Patch ID: {PatchId}", config.PatchInfo.Id);
        _logger.Information("   Version: {PatchVersion}", config.PatchInfo.Version ?? "N/A");
        _logger.Information("   Release Date: {ReleaseDate:yyyy-MM-dd}", config.PatchInfo.ReleaseDate);
        _logger.Information("   Description: {Description}", config.PatchInfo.Description ?? "N/A");
        _logger.Information("   Priority Level: {Severity}", config.PatchInfo.Severity);
        _logger.Information("   Backup Location: {BackupLocation}", backupLocation ?? "Default System Location");
        _logger.Information("");        _logger.Information("TARGET MODULES:");
        // Each entry's key is the module name and its value carries the minimum and maximum
        // versions.
        foreach (var module in config.TargetProducts.Modules)
        {
            _logger.Information("   {ModuleName} (Compatible versions: {MinVersion} - {MaxVersion})", 
                module.Key, module.Value.MinVersion ?? "N/A", module.Value.MaxVersion ?? "N/A");
        }
        _logger.Information("");
    }
    
    /// <summary>
    /// A null moduleInfo means the module was not found and is logged as a warning; otherwise
    /// location, version, services and compatibility follow.
    /// </summary>
    public void LogModuleDetection(string? moduleName, ModuleInfo? moduleInfo)
    {
        if (moduleInfo == null)
        {
            _logger.Warning("NOT FOUND: {ModuleName} - This module is not installed on this system", moduleName ?? "Unknown Module");
        }
        else
        {
            _logger.Information("FOUND: {ModuleName}", moduleName ?? "Unknown Module");
            _logger.Information("   Location: {InstallPath}", moduleInfo.InstallPath ?? "N/A");
            // Prefers the version string, then the parsed version's text, then "N/A".
            _logger.Information("   Version: {Version}", moduleInfo.InstalledVersionString ?? moduleInfo.InstalledVersion?.ToString() ?? "N/A");
            
            // The services line is skipped when the list is null or empty.
            if (moduleInfo.ServiceNames != null && moduleInfo.ServiceNames.Count > 0)
            {
                _logger.Information("   Service(s): {ServiceNames}", string.Join(", ", moduleInfo.ServiceNames));
            }
            
            _logger.Information("   Status: {Status}", moduleInfo.IsCompatible ? "Compatible" : "Incompatible");
            
            if (!moduleInfo.IsCompatible)
            {
                _logger.Warning("   Issue: {Message}", moduleInfo.CompatibilityMessage ?? "Compatibility check failed");
            }
        }
        // The blank line separates one module's block from the next.
        _logger.Information("");
    }
      public void LogBackupOperation(BackupOperationType operationType, string? filePath, string? backupPath, long fileSize)
    {
        // Picks MB only above 1 MB: 524288 bytes gives 0.5 MB, so "512.00 KB"; exactly 1048576
        // bytes gives 1.00, not above 1, so "1024.00 KB"; 3145728 gives "3.00 MB". The raw byte
        // count is always logged as well.
        var fileSizeKB = fileSize / 1024.0;
        var fileSizeMB = fileSizeKB / 1024.0;
        var sizeText = fileSizeMB > 1 ? $"{fileSizeMB:F2} MB" : $"{fileSizeKB:F2} KB";
        
        _logger.Information("Backup Operation: {OperationType}", operationType);
        _logger.Information("  - Original Path: {OriginalPath}", filePath);
        _logger.Information("  - Backup Path: {BackupPath}", backupPath);
        _logger.Information("  - File Size: {FileSize} ({Bytes} bytes)", sizeText, fileSize);
    }
      public void LogBackupCreated(string? backupLocation, int fileCount, long totalSize)
    {
        // Always reported in MB, e.g. 5242880 bytes prints "5.00 MB"; the Created time is the UTC
        // time of this call, not a value passed in.
        var totalSizeMB = totalSize / 1024.0 / 1024.0;
        
        _logger.Information("");
        _logger.Information("BACKUP COMPLETED SUCCESSFULLY");
        _logger.Information("   Location: {BackupLocation}", backupLocation ?? "N/A");
        _logger.Information("   Files saved: {FileCount}", fileCount);
        _logger.Information("   Total size: {TotalSize:F2} MB", totalSizeMB);
        _logger.Information("   Created: {Timestamp:yyyy-MM-dd HH:mm:ss}", DateTime.UtcNow);
        _logger.Information("");
    }
    
    public void LogServiceOperation(string? serviceName, ServiceOperationType operation, bool success, TimeSpan duration)
    {
        // Enum values outside the three named cases are printed by their enum name.
        var operationText = operation switch
        {
            ServiceOperationType.Stop => "Stopping",
            ServiceOperationType.Start => "Starting", 
            ServiceOperationType.Restart => "Restarting",
            _ => operation.ToString()
        };
        
        if (success)
        {
            // F0 rounds to whole milliseconds, so a duration of 1234.6 ms prints "1235ms".
            _logger.Information("{OperationText} service '{ServiceName}' - Success ({Duration:F0}ms)",
                operationText, serviceName ?? "Unknown Service", duration.TotalMilliseconds);
        }
        else
        {
            _logger.Error("{OperationText} service '{ServiceName}' - Failed ({Duration:F0}ms)",
                operationText, serviceName ?? "Unknown Service", duration.TotalMilliseconds);
        }
    }
      /// <summary>
      /// A null duration leaves out the timing text, and the instance count appears only above 1
      /// and only on success.
      /// </summary>
      public void LogProcessOperation(string? processName, ProcessOperationType operation, bool success, 
        int instanceCount = 1, TimeSpan? duration = null)
    {
        var operationText = operation switch
        {
            ProcessOperationType.Terminate => "Terminating",
            ProcessOperationType.Check => "Checking",
            ProcessOperationType.Wait => "Waiting for",
            _ => operation.ToString()
        };
        
        if (success)
        {
            var durationText = duration.HasValue ? $" ({duration.Value.TotalMilliseconds:F0}ms)" : "";
            var instanceText = instanceCount > 1 ? $" ({instanceCount} instances)" : "";
            _logger.Information("{OperationText} process '{ProcessName}'{InstanceText} - Success{DurationText}",
                operationText, processName ?? "Unknown Process", instanceText, durationText);
        }
        else
        {
            var durationText = duration.HasValue ? $" ({duration.Value.TotalMilliseconds:F0}ms)" : "";
            _logger.Error("{OperationText} process '{ProcessName}' - Failed{DurationText}",
                operationText, processName ?? "Unknown Process", durationText);
        }
    }
    
    public void LogFileOperation(FileOperationType operation, string? moduleName, string filePath, string? hash, bool success, string? error = null)
    {
        // Path.GetFileName returns null only for a null path, in which case the fallback chain
        // ends at "Unknown File".
        var fileName = Path.GetFileName(filePath) ?? filePath ?? "Unknown File";
        var operationText = operation switch
        {
            FileOperationType.Add => "ADD",
            FileOperationType.Modify => "MODIFY", 
            FileOperationType.Delete => "DELETE",
            FileOperationType.Backup => "BACKUP",
            FileOperationType.Restore => "RESTORE",
            _ => operation.ToString().ToUpper()
        };
        
        // Only successes are recorded in _logBuffer; failures go to the file at Error level and
        // are never counted in the summary.
        if (success)
        {
            _logger.Information("{Operation}: {FileName} in {ModuleName} - Success (Hash: {Hash})",
                operationText, fileName, moduleName ?? "Unknown Module", hash ?? "N/A");
                
            // Track for summary statistics
            lock (_lockObject)
            {
                // Uses the enum name ("Add"), not the upper-case operationText ("ADD"), because
                // GenerateSummaryReport matches the case-sensitive prefixes "Add:", "Modify:" and
                // "Delete:".
                _logBuffer.Add($"{operation}: {fileName} in {moduleName ?? "Unknown Module"}");
            }
        }
        else
        {
            _logger.Error("{Operation}: {FileName} in {ModuleName} - Failed (Error: {Error})",
                operationText, fileName, moduleName ?? "Unknown Module", error ?? "Unknown error");
        }
    }
    
    /// <summary>
    /// On success details are printed only when non-empty; on failure a details line is always
    /// written, with a fallback for null.
    /// </summary>
    public void LogValidation(string validationType, string target, bool isValid, string details)
    {
        if (isValid)
        {
            _logger.Information("Validation Passed: {ValidationType} for {Target}", validationType, target);
            if (!string.IsNullOrEmpty(details))
            {
                _logger.Information("  - Details: {Details}", details);
            }
        }
        else
        {
            _logger.Error("Validation Failed: {ValidationType} for {Target}", validationType, target);
            _logger.Error("  - Details: {Details}", details ?? "No details available");
        }
    }
    
    public void LogProgress(string operation, double percentage, string? details = null)
    {
        // F1 keeps one decimal, so 42.37 prints "42.4%"; the details line is at Debug level but
        // still reaches the file because the minimum level is Verbose.
        _logger.Information("Progress: {Operation} - {Percentage:F1}%", operation, percentage);
        if (!string.IsNullOrEmpty(details))
        {
            _logger.Debug("  - {Details}", details);
        }
    }
      public void LogError(Exception exception, string context)
    {
        // Passing the exception here lets the {Exception} slot of the output template print it in
        // full; the lines below repeat its type, message and stack as separate entries.
        _logger.Error(exception, "ERROR in {Context}", context);
        _logger.Error("  - Exception Type: {ExceptionType}", exception.GetType().FullName);
        _logger.Error("  - Message: {Message}", exception.Message);
        _logger.Error("  - Stack Trace: {StackTrace}", exception.StackTrace);
        
        // Only the first inner exception is expanded; deeper ones appear only in the full dump
        // above.
        if (exception.InnerException != null)
        {
            _logger.Error("  - Inner Exception: {InnerException}", exception.InnerException.Message);
            _logger.Error("  - Inner Stack Trace: {InnerStackTrace}", exception.InnerException.StackTrace);
        }
    }
    
    /// <summary>
    /// The message is a Serilog template, so positional placeholders such as {0} take args in order
    /// and named ones bind by position too.
    /// </summary>
    public void LogWarning(string message, params object[] args)
    {
        _logger.Warning(message, args);
    }
    
    public void LogInfo(string message, params object[] args)
    {
        _logger.Information(message, args);
    }
    
    public void LogDebug(string message, params object[] args)
    {
        _logger.Debug(message, args);
    }
    
    /// <summary>
    /// A successful rollback is logged at Warning level with an Information status line; a failed
    /// one is logged entirely at Error level.
    /// </summary>
    public void LogRollback(string reason, bool success)
    {
        if (success)
        {
            _logger.Warning("==== ROLLBACK INITIATED ====");
            _logger.Warning("  - Reason: {Reason}", reason);
            _logger.Information("  - Rollback Status: SUCCESS");
        }
        else
        {
            _logger.Error("==== ROLLBACK FAILED ====");
            _logger.Error("  - Reason: {Reason}", reason);
            _logger.Error("  - Rollback Status: FAILED");
        }
    }
    
    /// <summary>
    /// The success flag only chooses the banner; timing, module results and errors come from result
    /// and are printed in either case.
    /// </summary>
    public void LogPatchComplete(bool success, TimeSpan duration, PatchResult result)
    {
        _logger.Information("");
        _logger.Information("================================================================================");
        
        if (success)
        {
            _logger.Information("                    PATCH INSTALLATION COMPLETED                                ");
        }
        else
        {
            _logger.Error("                       PATCH INSTALLATION FAILED                                 ");
        }
        
        _logger.Information("================================================================================");
        _logger.Information("");        _logger.Information("TIMING INFORMATION:");
        // hh prints only the hours part of the TimeSpan, so days are not shown: 1 day 2 hours
        // prints "02:00:00".
        _logger.Information("   Duration: {Duration:hh\\:mm\\:ss}", duration);
        _logger.Information("   Started: {StartTime:yyyy-MM-dd HH:mm:ss}", result.StartTime);
        _logger.Information("   Finished: {EndTime:yyyy-MM-dd HH:mm:ss}", result.EndTime);
        _logger.Information("");
        
        // The whole section is skipped when ModuleResults is null or empty.
        if (result.ModuleResults != null && result.ModuleResults.Count > 0)
        {
            _logger.Information("MODULE RESULTS:");
            foreach (var moduleResult in result.ModuleResults)
            {
                var status = moduleResult.IsSuccess ? "SUCCESS" : "FAILED";
                _logger.Information("   {ModuleName}: {Status}", moduleResult.ModuleName ?? "Unknown Module", status);
                
                // File and directory counts are printed only for successful modules, while each
                // module's errors are listed whatever its status.
                if (moduleResult.IsSuccess)
                {
                    _logger.Information("      Files: {Added} added, {Modified} updated, {Deleted} removed", 
                        moduleResult.FilesAdded, moduleResult.FilesModified, moduleResult.FilesDeleted);
                    _logger.Information("      Directories: {Added} added, {Modified} updated, {Deleted} removed",
                        moduleResult.DirectoriesAdded, moduleResult.DirectoriesModified, moduleResult.DirectoriesDeleted);
                }
                
                if (moduleResult.Errors.Count > 0)
                {
                    foreach (var error in moduleResult.Errors)
                    {
                        _logger.Error("      ERROR: {Error}", error ?? "Unknown error");
                    }
                }
            }            _logger.Information("");
        }
        
        // Each top-level error prints its message and code, with fallbacks when either is null.
        if (result.Errors != null && result.Errors.Count > 0)
        {
            _logger.Error("ERRORS ENCOUNTERED:");
            foreach (var error in result.Errors)
            {
                _logger.Error("   {Message} (Code: {ErrorCode})", error.Message ?? "Unknown error", error.ErrorCode ?? "N/A");
            }
            _logger.Information("");
        }
        
        _logger.Information("Complete log saved to: {LogFile}", _logFilePath ?? "N/A");
        _logger.Information("");
        _logger.Information("================================================================================");
        _logger.Information("");
    }
    
    /// <summary>
    /// Builds the text from in-memory state without writing it to the log; the duration uses the
    /// default TimeSpan format, e.g. "00:05:12.3456789".
    /// </summary>
    public async Task<string> GenerateSummaryReport()
    {
        var summary = new StringBuilder();
        summary.AppendLine("PATCH OPERATION SUMMARY");
        summary.AppendLine($"Session ID: {_sessionId}");
        summary.AppendLine($"Duration: {DateTime.UtcNow - _sessionStartTime}");
        
        // Reads under the same lock that LogFileOperation takes when adding, so counts are not
        // taken while the list is being changed.
        lock (_lockObject)
        {
            // Backup and Restore entries are kept in the buffer but match none of the three
            // prefixes, so they are not counted.
            var addedCount = _logBuffer.Count(l => l.StartsWith("Add:"));
            var modifiedCount = _logBuffer.Count(l => l.StartsWith("Modify:"));
            var deletedCount = _logBuffer.Count(l => l.StartsWith("Delete:"));
            
            summary.AppendLine($"Files Added: {addedCount}");
            summary.AppendLine($"Files Modified: {modifiedCount}");
            summary.AppendLine($"Files Deleted: {deletedCount}");
        }
        
        return summary.ToString();
    }
    
    public void Dispose()
    {
        // Disposing the Serilog logger flushes buffered events and closes the file, so events
        // logged after this call are not written to it.
        _logger?.Dispose();
    }
}
