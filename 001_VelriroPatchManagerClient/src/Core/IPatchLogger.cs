using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Interface for structured file-based logging with correlation support
/// </summary>
public interface IPatchLogger : IDisposable
{
    /// <summary>
    /// Log file path
    /// </summary>
    string LogFilePath { get; }

    /// <summary>
    /// Session ID for correlating entries
    /// </summary>
    string SessionId { get; }

    /// <summary>
    /// Log patch operation start with configuration
    /// </summary>
    void LogPatchStart(PatchConfiguration config, string backupLocation);

    /// <summary>
    /// Log module detection result
    /// </summary>
    void LogModuleDetection(string moduleName, ModuleInfo moduleInfo);

    /// <summary>
    /// Log backup operation
    /// </summary>
    void LogBackupOperation(BackupOperationType operationType, string filePath, string backupPath, long fileSize);

    /// <summary>
    /// Log backup creation completion
    /// </summary>
    void LogBackupCreated(string backupLocation, int fileCount, long totalSize);

    /// <summary>
    /// Log service stop/start operation
    /// </summary>
    void LogServiceOperation(string serviceName, ServiceOperationType operation, bool success, TimeSpan duration);

    /// <summary>
    /// Log process termination operation
    /// </summary>
    void LogProcessOperation(string processName, ProcessOperationType operation, bool success,
        int instanceCount = 1, TimeSpan? duration = null);

    /// <summary>
    /// Log file operation (add, modify, delete)
    /// </summary>
    void LogFileOperation(FileOperationType operation, string moduleName, string filePath, string hash,
        bool success, string? error = null);

    /// <summary>
    /// Log validation checks
    /// </summary>
    void LogValidation(string validationType, string target, bool isValid, string details);

    /// <summary>
    /// Log progress updates
    /// </summary>
    void LogProgress(string operation, double percentage, string? details = null);

    /// <summary>
    /// Log error with exception details
    /// </summary>
    void LogError(Exception exception, string context);

    /// <summary>
    /// Log warning message
    /// </summary>
    void LogWarning(string message, params object[] args);

    /// <summary>
    /// Log informational message
    /// </summary>
    void LogInfo(string message, params object[] args);

    /// <summary>
    /// Log debug message
    /// </summary>
    void LogDebug(string message, params object[] args);

    /// <summary>
    /// Log rollback operation
    /// </summary>
    void LogRollback(string reason, bool success);

    /// <summary>
    /// Log patch operation completion with summary
    /// </summary>
    void LogPatchComplete(bool success, TimeSpan duration, PatchResult result);

    /// <summary>
    /// Generate summary report
    /// </summary>
    Task<string> GenerateSummaryReport();
}

/// <summary>
/// Service operation types
/// </summary>
public enum ServiceOperationType
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering one
    /// changes the numeric value of every member after it.
    /// </summary>
    Stop,
    Start,
    Restart,
    Query
}

/// <summary>
/// Process operation types
/// </summary>
public enum ProcessOperationType
{
    /// <summary>
    /// LogProcessOperation defaults instanceCount to 1 and duration to null, so a caller logging
    /// several matched instances must pass the count explicitly.
    /// </summary>
    Terminate,
    Check,
    Wait
}

/// <summary>
/// File operation types
/// </summary>
public enum FileOperationType
{
    /// <summary>
    /// Values are passed to LogFileOperation together with a non-nullable hash string and an
    /// optional error; numbering follows declaration order from 0, so new members belong at the
    /// end.
    /// </summary>
    Add,
    Modify,
    Delete,
    /// <summary>
    /// Backup and Restore here describe individual file operations, while LogBackupOperation takes
    /// its own BackupOperationType for the backup-copy steps.
    /// </summary>
    Backup,
    Restore,
    Verify
}
