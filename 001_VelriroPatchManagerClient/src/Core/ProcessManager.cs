using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Process.Kill with a tree, CloseMainWindow and MainModule are used here with Windows-only
/// behavior in mind.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessManager : IDisposable
{
    private readonly ILogger<ProcessManager> _logger;
    private readonly IPatchLogger _patchLogger;
    /// <summary>
    /// Holds the PIDs of instances that exited after a close or kill during this manager's
    /// lifetime. Instances that had already exited are counted as successes but are not added here.
    /// </summary>
    private readonly List<int> _terminatedProcessIds = new();
    private readonly object _lockObject = new();

    public ProcessManager(ILogger<ProcessManager> logger, IPatchLogger patchLogger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _patchLogger = patchLogger ?? throw new ArgumentNullException(nameof(patchLogger));
    }

    /// <summary>
    /// Finds and terminates all instances of the specified process with comprehensive error handling and logging
    /// </summary>
    /// <param name="processName">Name of the process to find and terminate (without .exe extension or with it)</param>
    /// <param name="waitAfterTerminationMs">Time to wait after termination for cleanup</param>
    /// <returns>True if processes were found and terminated, false if no processes found</returns>
    /// <exception cref="ProcessTerminationException">When process termination fails</exception>
    /// <exception cref="ArgumentException">When processName is null or empty</exception>
    public async Task<bool> FindAndTerminateProcessAsync(string processName, int waitAfterTerminationMs = 3000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        
        if (waitAfterTerminationMs < 0)
            throw new ArgumentOutOfRangeException(nameof(waitAfterTerminationMs), "Wait time cannot be negative");

        // The whole search-and-kill runs on the thread pool because WaitForExit blocks for up to 5
        // s per instance.
        return await Task.Run(async () =>
        {
            try
            {
                // Remove .exe extension if provided
                var cleanProcessName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? processName[..^4] // Remove last 4 characters (.exe)
                    : processName;

                _logger.LogInformation("Searching for process: {ProcessName}", processName);
                _patchLogger.LogInfo("Checking for process: {0}", processName);

                // Find all processes matching the name
                var foundProcesses = Process.GetProcessesByName(cleanProcessName);
                
                if (foundProcesses.Length == 0)
                {
                    _logger.LogInformation("Process {ProcessName} not found - no action needed", processName);
                    _patchLogger.LogInfo("Process {0} is not running - proceeding with patch", processName);
                    // False means nothing was running. It is not a failure, and the caller can
                    // continue with the patch.
                    return false;
                }

                _logger.LogInformation("Found {Count} instance(s) of {ProcessName}", foundProcesses.Length, processName);
                _patchLogger.LogInfo("WARNING: Found {0} instance(s) of {1} - preparing to terminate", foundProcesses.Length, processName);

                int successCount = 0;
                int failureCount = 0;
                var exceptions = new List<Exception>();

                // Terminate each found process instance
                foreach (var process in foundProcesses)
                {
                    try
                    {
                        var processId = process.Id;
                        var processPath = GetProcessPath(process);
                        var startTime = GetProcessStartTime(process);

                        _logger.LogInformation("Terminating process: {ProcessName} (PID: {ProcessId}, Path: {ProcessPath}, Started: {StartTime})",
                            processName, processId, processPath ?? "N/A", startTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A");
                        
                        _patchLogger.LogInfo("Terminating process: {0} (PID: {1})", processName, processId);

                        // Try to close main window gracefully first
                        bool terminatedGracefully = false;
                        // A process may have exited between the enumeration and this check, so it
                        // is treated as already handled.
                        if (!process.HasExited)
                        {
                            // First try to close main window
                            bool closeMessageSent = process.CloseMainWindow();
                            // CloseMainWindow returns false when there is no main window, as with
                            // services or console processes. In that case the code goes straight
                            // to the forced kill.
                            if (closeMessageSent)
                            {
                                _logger.LogDebug("Sent close message to main window of process {ProcessId}", processId);
                                
                                // Wait for graceful exit
                                terminatedGracefully = process.WaitForExit(5000);
                                if (terminatedGracefully)
                                {
                                    _logger.LogInformation("Process {ProcessId} exited gracefully", processId);
                                    _patchLogger.LogInfo("Process {0} (PID: {1}) terminated gracefully", processName, processId);
                                    lock (_lockObject)
                                    {
                                        _terminatedProcessIds.Add(processId);
                                    }
                                    successCount++;
                                    // Skips the forced-kill block for this instance.
                                    continue;
                                }
                                else
                                {
                                    _logger.LogDebug("Process {ProcessId} did not exit gracefully, forcing termination", processId);
                                }
                            }

                            // Force kill if graceful didn't work or no main window
                            if (!process.HasExited)
                            {
                                // Killing the entire tree also ends child processes, which might
                                // otherwise keep the module's files open.
                                process.Kill(entireProcessTree: true);
                                var exitedInTime = process.WaitForExit(5000);
                                
                                if (exitedInTime)
                                {
                                    _logger.LogInformation("Process {ProcessId} forcefully terminated", processId);
                                    _patchLogger.LogInfo("Process {0} (PID: {1}) terminated successfully (forced)", processName, processId);
                                    lock (_lockObject)
                                    {
                                        _terminatedProcessIds.Add(processId);
                                    }
                                    successCount++;
                                }
                                else
                                {
                                    // Collected by the catch below like any other failure, so
                                    // the remaining instances are still tried and disposed.
                                    throw new ProcessTerminationException(processName, processId, 
                                        "Process did not terminate within timeout period");
                                }
                            }
                        }
                        else
                        {
                            _logger.LogInformation("Process {ProcessId} had already exited", processId);
                            successCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every per-instance failure is collected, so the remaining instances are
                        // still tried.
                        _logger.LogError(ex, "Failed to terminate process instance (PID: {ProcessId})", process.Id);
                        _patchLogger.LogError(ex, $"Failed to terminate {processName} (PID: {process.Id})");
                        exceptions.Add(ex);
                        failureCount++;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }

                _patchLogger.LogInfo("Process termination summary: {0} successful, {1} failed", successCount, failureCount);

                // If any processes failed to terminate, throw aggregate exception
                if (failureCount > 0)
                {
                    var aggregateEx = new AggregateException(
                        $"Failed to terminate {failureCount} instance(s) of {processName}", exceptions);
                    _logger.LogError(aggregateEx, "Process termination completed with failures");
                    // A PID of 0 marks a failure that spans several instances rather than a single
                    // process.
                    throw new ProcessTerminationException(processName, 0, 
                        $"Failed to terminate {failureCount} instance(s)", aggregateEx);
                }

                // Wait for cleanup if any processes were terminated
                if (successCount > 0 && waitAfterTerminationMs > 0)
                {
                    _logger.LogInformation("Waiting {WaitTime}ms for process cleanup after terminating {ProcessName}", 
                        waitAfterTerminationMs, processName);
                    _patchLogger.LogInfo("Waiting {0}ms for process cleanup...", waitAfterTerminationMs);
                    
                    await Task.Delay(waitAfterTerminationMs);
                    
                    // Force garbage collection to release file handles
                    _logger.LogDebug("Forcing garbage collection after process termination to release file handles");
                    _patchLogger.LogInfo("Forcing garbage collection to release file handles...");
                    
                    // This collects only objects in this process. The pass plus finalizers
                    // releases handles this process still holds, such as the disposed Process
                    // objects, before files are replaced.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect(); // Second pass to ensure everything is released
                    
                    // Additional wait after GC to allow file system to update locks
                    _patchLogger.LogInfo("Waiting additional {0}ms after GC for file lock release...", 2000);
                    // The fixed extra 2 s comes on top of waitAfterTerminationMs. With the default
                    // of 3000, a run with a terminated instance waits at least 5 s.
                    await Task.Delay(2000); // Additional wait for file lock release
                    
                    _patchLogger.LogInfo("Process cleanup and garbage collection completed");
                }

                return successCount > 0;
            }
            catch (Exception ex) when (ex is not ProcessTerminationException)
            {
                _logger.LogError(ex, "Unexpected error while searching for or terminating process {ProcessName}", processName);
                _patchLogger.LogError(ex, $"Unexpected error during process termination: {processName}");
                // Every unexpected failure is wrapped, so callers only need to catch
                // ProcessTerminationException.
                throw new ProcessTerminationException(processName, 0, "Unexpected error during termination", ex);
            }
        });
    }

    /// <summary>
    /// Checks if a specific process is currently running
    /// </summary>
    /// <param name="processName">Name of the process to check (with or without .exe)</param>
    /// <returns>True if the process is running, false otherwise</returns>
    public bool IsProcessRunning(string processName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);

        try
        {
            var cleanProcessName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? processName[..^4]
                : processName;

            // Each returned Process holds a handle and has to be disposed even though only the
            // count is used.
            var processes = Process.GetProcessesByName(cleanProcessName);
            var isRunning = processes.Length > 0;
            
            // Dispose processes immediately
            foreach (var process in processes)
            {
                process.Dispose();
            }
            
            return isRunning;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if process {ProcessName} is running", processName);
            // An error during the check reads as "not running", so a failed lookup does not block
            // the patch.
            return false;
        }
    }

    /// <summary>
    /// Gets a list of process IDs that were terminated during this session
    /// </summary>
    public IReadOnlyList<int> GetTerminatedProcessIds()
    {
        lock (_lockObject)
        {
            // A copy, so that reading it outside the lock does not race with additions.
            return _terminatedProcessIds.ToList().AsReadOnly();
        }
    }

    private string? GetProcessPath(Process process)
    {
        try
        {
            // MainModule throws for processes of another bitness or higher privilege. The path is
            // only used for logging, so null is acceptable.
            return process.MainModule?.FileName;
        }
        catch
        {
            // Access denied or process exited
            return null;
        }
    }

    private DateTime? GetProcessStartTime(Process process)
    {
        try
        {
            return process.StartTime;
        }
        catch
        {
            // Access denied or process exited
            return null;
        }
    }

    public void Dispose()
    {
        // Reads the count without taking the lock.
        _logger.LogDebug("ProcessManager disposed. Terminated {Count} processes during session", 
            _terminatedProcessIds.Count);
    }
}

/// <summary>
/// Exception thrown when process termination fails
/// </summary>
public class ProcessTerminationException : Exception
{
    public string ProcessName { get; }
    public int ProcessId { get; }

    public ProcessTerminationException(string processName, int processId, string message)
        : base($"Failed to terminate process '{processName}' (PID: {processId}): {message}")
    {
        ProcessName = processName;
        ProcessId = processId;
    }

    public ProcessTerminationException(string processName, int processId, string message, Exception innerException)
        : base($"Failed to terminate process '{processName}' (PID: {processId}): {message}", innerException)
    {
        ProcessName = processName;
        ProcessId = processId;
    }
}
