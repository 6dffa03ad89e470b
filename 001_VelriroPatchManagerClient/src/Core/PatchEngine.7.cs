/*
 * Stops and restarts services and terminates processes that can hold files open around patch file
 * operations. For rollback, three methods whose log headers number them phase 1 to 3 gather
 * service names from the modules and process names from fixed names plus per-module extras. They
 * stop the services, kill the processes, and start the services passed back in. Each one absorbs
 * both per-item and phase-wide errors and returns only the names that failed, so rollback keeps
 * going. Before a single module is patched, the module-specific check kills the same kinds of
 * processes but throws PatchException if any of them survives. Service stops go through the retry
 * helper, which runs a burst of automatic attempts, then offers manual retries through the dialog
 * service, and throws ServiceControlException when attempts run out, no dialog service exists, or
 * the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Services;
using SharedConstants = Velriro.PatchManager.Shared.Constants;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Core patch engine that orchestrates all patch operations including installation, validation, and verification.
    /// Handles synchronous and background installation with comprehensive progress reporting and error handling.
    /// </summary>
    public sealed partial class PatchEngine : IDisposable
    {
        /// <summary>
        /// Stops all services configured for modules during rollback
        /// </summary>
        /// <param name="modules">List of all modules (including those rolled back)</param>
        /// <param name="progress">Progress reporter</param>
        /// <returns>List of services that failed to stop</returns>
        private async Task<List<string>> StopAllServicesForRollbackAsync(List<ModuleInfo> modules, IProgress<string> progress)
        {
            // failedServices is what the caller receives; stoppedServices only feeds the summary
            // count logged at the end of the phase.
            var failedServices = new List<string>();
            var stoppedServices = new List<string>();

            // The outer try also covers failures outside the per-service loop, such as a null
            // modules list making the foreach throw; that case is logged and the failure list
            // gathered so far is returned.
            try
            {
                _patchLogger.LogInfo("========================================================================");
                _patchLogger.LogInfo("ROLLBACK PHASE 1: STOPPING ALL SERVICES");
                _patchLogger.LogInfo("========================================================================");

                // Collect all unique service names from all modules
                var allServiceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The set is case-insensitive, so "AppSvc" listed by one module and "appsvc" by
                // another are stopped once; the spelling added first is the one kept and logged.
                foreach (var module in modules)
                {
                    // Modules with a null or empty ServiceNames list contribute nothing, and blank
                    // or whitespace names are dropped below so they never reach the service
                    // controller.
                    if (module.ServiceNames != null && module.ServiceNames.Count > 0)
                    {
                        foreach (var serviceName in module.ServiceNames)
                        {
                            if (!string.IsNullOrWhiteSpace(serviceName))
                            {
                                allServiceNames.Add(serviceName);
                            }
                        }
                    }
                }

                // Returning the still-empty list tells the caller nothing failed; no progress
                // message is reported in this case.
                if (allServiceNames.Count == 0)
                {
                    _patchLogger.LogInfo("No services configured for any modules - skipping service stop phase");
                    return failedServices;
                }

                _patchLogger.LogInfo("Found {0} unique service(s) across {1} module(s): {2}", allServiceNames.Count, modules.Count, string.Join(", ", allServiceNames));
                // progress may be null; every report in this file uses the null-conditional call,
                // so a caller may pass none.
                progress?.Report($"Stopping {allServiceNames.Count} service(s) for rollback...");

                // Stop each service with retry logic
                foreach (var serviceName in allServiceNames)
                {
                    // Each service gets its own try, so one failure is recorded and the loop moves
                    // to the next name instead of abandoning the whole phase.
                    try
                    {
                        // Check if service exists before attempting to stop
                        if (!_serviceController.ServiceExists(serviceName))
                        {
                            // A missing service is neither stopped nor failed, so it appears in
                            // neither list and in neither summary count.
                            _patchLogger.LogWarning("Service {0} not found - skipping", serviceName);
                            continue;
                        }

                        progress?.Report($"Stopping service: {serviceName}...");
                        _patchLogger.LogInfo("Stopping service: {0}", serviceName);

                        var stopwatch = Stopwatch.StartNew();
                        // Passing "Rollback" as the module name makes the retry helper word its
                        // dialog without a module reference. The helper either returns true or
                        // throws, so reaching the next line means the stop succeeded.
                        await StopServiceWithRetryAsync(serviceName, "Rollback");
                        stopwatch.Stop();

                        // Elapsed includes every automatic retry delay and any time the user
                        // spends in the retry dialog; for example, three automatic attempts add at
                        // least 20 seconds of waiting.
                        _patchLogger.LogServiceOperation(serviceName, ServiceOperationType.Stop, true, stopwatch.Elapsed);
                        stoppedServices.Add(serviceName);
                        progress?.Report($"Service {serviceName} stopped successfully");
                    }
                    catch (ServiceControlException ex)
                    {
                        // The retry helper throws ServiceControlException when attempts run out,
                        // when no dialog service exists, or when the user cancels. During
                        // rollback, even a user cancel only marks this one service as failed.
                        _patchLogger.LogWarning("Failed to stop service {0}: {1} - continuing with rollback", serviceName, ex.Message);
                        failedServices.Add(serviceName);
                        // Continue with other services - don't stop the rollback
                    }
                    catch (Exception ex)
                    {
                        _patchLogger.LogError(ex, $"Unexpected error stopping service {serviceName} - continuing with rollback");
                        failedServices.Add(serviceName);
                        // Continue with other services
                    }
                }

                // Services skipped as not found are counted in neither figure, so stopped plus
                // failed can be smaller than the number of unique names.
                _patchLogger.LogInfo("Service stop phase completed - {0} stopped, {1} failed", stoppedServices.Count, failedServices.Count);
            }
            catch (Exception ex)
            {
                _patchLogger.LogError(ex, "Unexpected error in StopAllServicesForRollbackAsync");
                // Don't throw - we want rollback to continue even if service stop phase fails
            }

            return failedServices;
        }

        /// <summary>
        /// Starts all services configured for modules after rollback
        /// </summary>
        /// <param name="servicesToStart">List of service names to start</param>
        /// <param name="progress">Progress reporter</param>
        /// <returns>List of services that failed to start</returns>
        private async Task<List<string>> StartAllServicesForRollbackAsync(List<string> servicesToStart, IProgress<string> progress)
        {
            // Unlike the stop phase, no list of started services is kept; the started figure in
            // the summary is derived from the input size.
            var failedServices = new List<string>();

            try
            {
                _patchLogger.LogInfo("========================================================================");
                _patchLogger.LogInfo("ROLLBACK PHASE 3: STARTING ALL SERVICES");
                _patchLogger.LogInfo("========================================================================");

                // A null input and an empty input are treated alike: nothing is started and an
                // empty failure list comes back.
                if (servicesToStart == null || servicesToStart.Count == 0)
                {
                    _patchLogger.LogInfo("No services to start - skipping service start phase");
                    return failedServices;
                }

                // Order services by their start dependencies
                servicesToStart = Velriro.PatchManager.Shared.Core.ServiceStartOrder.Order(servicesToStart);

                // The list logged and walked here is the one returned by ServiceStartOrder.Order,
                // which replaces the caller's original order.
                _patchLogger.LogInfo("Starting {0} service(s): {1}", servicesToStart.Count, string.Join(", ", servicesToStart));
                progress?.Report($"Starting {servicesToStart.Count} service(s) after rollback...");

                // Start each service with retry logic
                foreach (var serviceName in servicesToStart)
                {
                    // A separate try for each service keeps one stubborn service from preventing
                    // the rest from being started.
                    try
                    {
                        // Check if service exists before attempting to start
                        if (!_serviceController.ServiceExists(serviceName))
                        {
                            _patchLogger.LogWarning("Service {0} not found - skipping", serviceName);
                            continue;
                        }

                        progress?.Report($"Starting service: {serviceName}...");
                        _patchLogger.LogInfo("Starting service: {0}", serviceName);

                        var stopwatch = Stopwatch.StartNew();
                        await StartServiceWithRetryAsync(serviceName, "Rollback");
                        stopwatch.Stop();

                        _patchLogger.LogServiceOperation(serviceName, ServiceOperationType.Start, true, stopwatch.Elapsed);
                        progress?.Report($"Service {serviceName} started successfully");
                    }
                    catch (ServiceControlException ex)
                    {
                        // Don't fail the whole rollback if a service won't start - just log it
                        _patchLogger.LogWarning("Failed to start service {0}: {1} - please start manually", serviceName, ex.Message);
                        // The service is only recorded here; the warning asks the operator to
                        // start it by hand, and the returned names go back to the caller.
                        failedServices.Add(serviceName);
                        // Continue with other services
                    }
                    catch (Exception ex)
                    {
                        _patchLogger.LogError(ex, $"Unexpected error starting service {serviceName} - please start manually");
                        failedServices.Add(serviceName);
                        // Continue with other services
                    }
                }

                // The started figure is the total minus the failed count; for example, 4 services
                // with 1 failure log 3 started and 1 failed.
                _patchLogger.LogInfo("Service start phase completed - {0} started successfully, {1} failed", servicesToStart.Count - failedServices.Count, failedServices.Count);
            }
            catch (Exception ex)
            {
                _patchLogger.LogError(ex, "Unexpected error in StartAllServicesForRollbackAsync");
                // Don't throw - we want rollback to complete even if service start phase fails
            }

            return failedServices;
        }

        /// <summary>
        /// Terminates all processes that might be running (mirrors service stop logic)
        /// </summary>
        /// <param name="modules">List of all modules (including those rolled back)</param>
        /// <param name="progress">Progress reporter</param>
        /// <returns>List of processes that failed to terminate</returns>
        private async Task<List<string>> TerminateAllProcessesForRollbackAsync(List<ModuleInfo> modules, IProgress<string> progress)
        {
            // Only failed names are returned; terminatedProcesses feeds the summary block logged
            // after the loop.
            var failedProcesses = new List<string>();
            var terminatedProcesses = new List<string>();

            try
            {
                _patchLogger.LogInfo("========================================================================");
                _patchLogger.LogInfo("ROLLBACK PHASE 2: TERMINATING ALL PROCESSES");
                _patchLogger.LogInfo("========================================================================");

                // Collect all unique process names from all modules
                var allProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every module adds the two standard process names, so the set is empty only when
                // modules itself is empty, which is the only case the count check below catches.
                foreach (var module in modules)
                {
                    // Always include standard processes
                    allProcessNames.Add(ProcessingHostProcessName);
                    allProcessNames.Add("ftk.exe");

                    // Add module-specific processes
                    if (module.Name == "DPM")
                    {
                        // Module names are matched with case-sensitive ==, so "dpm" or "Dpm" adds
                        // no extra process. The set is case-insensitive, so a name contributed by
                        // several modules is checked once.
                        allProcessNames.Add(ProcessingManagerProcessName);
                        _patchLogger.LogInfo("DPM module detected - will check for ProcessingManager.exe");
                    }
                    else if (module.Name == "EP")
                    {
                        allProcessNames.Add(ProcessingEngineProcessName);
                        allProcessNames.Add(PliMonitorProcessName);
                        allProcessNames.Add(AdLoaderProcessName);
                        allProcessNames.Add(AdIndexerProcessName);
                        allProcessNames.Add(AdProcessorProcessName);
                        _patchLogger.LogInfo("EP module detected - will check for ProcessingEngine.exe, PLImonitor.exe, ADLoader.exe, ADIndexer.exe and ADProcessor.exe");
                    }
                    else if (module.Name == "FTK")
                    {
                        // A single FTK module therefore contributes the two standard names plus
                        // FTKPlus and FTKPlusLite.
                        allProcessNames.Add(FtkPlusProcessName);
                        allProcessNames.Add(FtkPlusLiteProcessName);
                        _patchLogger.LogInfo("FTK module detected - will check for FTKPlus.exe and FTKPlusLite.exe");
                    }
                }

                if (allProcessNames.Count == 0)
                {
                    _patchLogger.LogInfo("No processes to terminate - skipping process termination phase");
                    return failedProcesses;
                }

                _patchLogger.LogInfo("Found {0} unique process(es) across {1} module(s): {2}", allProcessNames.Count, modules.Count, string.Join(", ", allProcessNames));
                progress?.Report($"Terminating {allProcessNames.Count} process(es) for rollback...");

                // Check and terminate each process
                foreach (var processName in allProcessNames)
                {
                    try
                    {
                        progress?.Report($"Checking for {processName}...");

                        var stopwatch = Stopwatch.StartNew();
                        // A false result means no matching process was found; it is logged as NOT
                        // RUNNING and counts toward neither terminated nor failed.
                        var terminated = await _processManager.FindAndTerminateProcessAsync(processName, 10000); // 10 seconds
                        stopwatch.Stop();

                        if (terminated)
                        {
                            terminatedProcesses.Add(processName);
                            _logger.LogInformation("Process {Process} terminated successfully in {Elapsed}ms", processName, stopwatch.ElapsedMilliseconds);
                            _patchLogger.LogInfo("TERMINATED: {0} (took {1}ms)", processName, stopwatch.ElapsedMilliseconds);
                            progress?.Report($"Terminated {processName}");
                        }
                        else
                        {
                            _patchLogger.LogInfo("NOT RUNNING: {0} (process not found)", processName);
                        }
                    }
                    catch (ProcessTerminationException ex)
                    {
                        // Both ProcessTerminationException and any other exception put the name on
                        // the failure list; the two catches differ only in log level and wording.
                        failedProcesses.Add(processName);
                        _logger.LogWarning(ex, "Failed to terminate process {Process} during rollback - continuing", processName);
                        _patchLogger.LogWarning("FAILED TO TERMINATE: {0} - {1} (continuing with rollback)", processName, ex.Message);
                        progress?.Report($"Warning: Failed to terminate {processName} - continuing with rollback");
                        // Continue with other processes - don't stop the rollback
                    }
                    catch (Exception ex)
                    {
                        failedProcesses.Add(processName);
                        _patchLogger.LogError(ex, $"Unexpected error terminating process {processName} - continuing with rollback");
                        progress?.Report($"Warning: Error terminating {processName} - continuing with rollback");
                        // Continue with other processes
                    }
                }

                _patchLogger.LogInfo("========================================================================");
                _patchLogger.LogInfo("PROCESS TERMINATION SUMMARY:");
                _patchLogger.LogInfo("   Terminated: {0}", terminatedProcesses.Count);
                _patchLogger.LogInfo("   Failed: {0}", failedProcesses.Count);
                _patchLogger.LogInfo("========================================================================");

                if (failedProcesses.Count > 0)
                {
                    // Even with failures the method returns normally, so later rollback steps run
                    // against files that may still be locked.
                    _patchLogger.LogWarning("Some processes could not be terminated: {0} - proceeding with file restoration anyway", string.Join(", ", failedProcesses));
                }

                // Return the list of failed processes (for information only - don't stop rollback)
                return failedProcesses;
            }
            catch (Exception ex)
            {
                // If the phase itself throws, the returned list holds whatever processes had
                // already failed before the exception.
                _patchLogger.LogError(ex, "Unexpected error in TerminateAllProcessesForRollbackAsync");
                // Don't throw - we want rollback to continue even if process termination phase fails
                return failedProcesses;
            }
        }

        /// <summary>
        /// Terminates module-specific processes after services are stopped but before file operations
        /// </summary>
        /// <param name="moduleName">Name of the module being processed</param>
        /// <param name="progress">Progress reporter</param>
        /// <returns>Task representing the asynchronous operation</returns>
        private async Task TerminateModuleSpecificProcessesAsync(string moduleName, IProgress<string> progress)
        {
            // Unlike the rollback version, this method throws when a process survives termination,
            // so patching of this module stops before any file is touched.
            try
            {
                _patchLogger.LogInfo("========================================================================");
                _patchLogger.LogInfo("POST-SERVICE STOP PROCESS CHECK FOR MODULE: {0}", moduleName);
                _patchLogger.LogInfo("========================================================================");

                // Determine which processes to check based on module type
                var processesToCheck = new List<string> { ProcessingHostProcessName, "ftk.exe" };

                // Matching is exact and case-sensitive; any other module name, including null,
                // checks only the two standard processes.
                if (moduleName == "DPM")
                {
                    processesToCheck.Add(ProcessingManagerProcessName);
                    _logger.LogInformation("Module {Module} requires termination of ProcessingManager.exe", moduleName);
                    _patchLogger.LogInfo("DPM module detected - will check for ProcessingManager.exe");
                }
                else if (moduleName == "EP")
                {
                    // Enterprise Processing: ProcessingEngine.exe, the PLI monitor and the AD
                    // pipeline workers (ADLoader/ADIndexer/ADProcessor) all lock files in the
                    // EP folder and would cause sharing violations during file operations.
                    processesToCheck.Add(ProcessingEngineProcessName);
                    processesToCheck.Add(PliMonitorProcessName);
                    processesToCheck.Add(AdLoaderProcessName);
                    processesToCheck.Add(AdIndexerProcessName);
                    processesToCheck.Add(AdProcessorProcessName);
                    _logger.LogInformation("Module {Module} requires termination of ProcessingEngine.exe, PLImonitor.exe and the ADLoader/ADIndexer/ADProcessor workers", moduleName);
                    _patchLogger.LogInfo("EP module detected - will check for ProcessingEngine.exe, PLImonitor.exe, ADLoader.exe, ADIndexer.exe and ADProcessor.exe");
                }
                else if (moduleName == "FTK")
                {
                    processesToCheck.Add(FtkPlusProcessName);
                    processesToCheck.Add(FtkPlusLiteProcessName);
                    _logger.LogInformation("Module {Module} requires termination of FTKPlus.exe and FTKPlusLite.exe", moduleName);
                    _patchLogger.LogInfo("FTK module detected - will check for FTKPlus.exe and FTKPlusLite.exe");
                }

                // For example, "EP" gives 2 + 5 = 7 process names here, "FTK" gives 4, and "DPM"
                // gives 3.
                _logger.LogInformation("Checking for {Count} process(es) after stopping services for module {Module}", processesToCheck.Count, moduleName);
                _patchLogger.LogInfo("Will check for {0} process(es): {1}", processesToCheck.Count, string.Join(", ", processesToCheck));

                // Both lists are local to this call, so nothing carries over from one module to
                // the next.
                var failedProcesses = new List<string>();
                var terminatedProcesses = new List<string>();

                // Check for and terminate each process
                foreach (var processName in processesToCheck)
                {
                    // Only ProcessTerminationException is caught for each process. Any other
                    // exception leaves the loop, skipping the remaining names, and reaches the
                    // general outer catch, which lets patching continue.
                    try
                    {
                        progress?.Report($"{moduleName}: Checking for {processName}...");
                        var operationStart = Stopwatch.StartNew();

                        // FindAndTerminateProcessAsync handles both detection and termination
                        // It will return false if the process is not found, true if it was terminated
                        var terminated = await _processManager.FindAndTerminateProcessAsync(processName, 10000); // 10 seconds

                        operationStart.Stop();

                        if (terminated)
                        {
                            _logger.LogInformation("{ProcessName} was terminated successfully for module {Module} in {Duration}ms", processName, moduleName, operationStart.ElapsedMilliseconds);
                            // The count argument is 1 for a process that was terminated and 0 for
                            // one that was checked and found not running.
                            _patchLogger.LogProcessOperation(processName, ProcessOperationType.Terminate, true, 1, operationStart.Elapsed);
                            terminatedProcesses.Add(processName);
                            progress?.Report($"{moduleName}: {processName} terminated successfully");
                        }
                        else
                        {
                            _logger.LogInformation("{ProcessName} was not running for module {Module} - no action needed", processName, moduleName);
                            _patchLogger.LogProcessOperation(processName, ProcessOperationType.Check, true, 0, operationStart.Elapsed);
                            progress?.Report($"{moduleName}: {processName} not running - continuing");
                        }
                    }
                    catch (ProcessTerminationException ex)
                    {
                        // The failure is collected rather than thrown at once, so every listed
                        // process still gets its termination attempt and one error can name all
                        // the survivors.
                        _logger.LogError(ex, "Failed to terminate {ProcessName} for module {Module}", processName, moduleName);
                        _patchLogger.LogError(ex, $"Failed to terminate {processName} - cannot proceed with patch");
                        _patchLogger.LogProcessOperation(processName, ProcessOperationType.Terminate, false, 1);
                        failedProcesses.Add(processName);
                        progress?.Report($"{moduleName}: FAILED to terminate {processName}");
                    }
                }

                // Only fail if processes could not be terminated
                // If termination was successful, proceed with patch (even if some processes weren't running)
                if (failedProcesses.Count > 0)
                {
                    // One survivor gives a singular sentence naming it; two or more are joined
                    // with ", " into a single list.
                    var message = failedProcesses.Count == 1
                        ? $"Cannot proceed with patching module '{moduleName}' because {failedProcesses[0]} could not be terminated."
                        : $"Cannot proceed with patching module '{moduleName}' because the following processes could not be terminated: {string.Join(", ", failedProcesses)}.";

                    message += " These processes must be stopped to ensure file updates can be applied safely.";
                    
                    throw new PatchException("PROCESS_TERMINATION_FAILED", message, moduleName);
                }

                // Log successful terminations
                if (terminatedProcesses.Count > 0)
                {
                    _patchLogger.LogInfo("Successfully terminated {0} process(es): {1}", terminatedProcesses.Count, string.Join(", ", terminatedProcesses));
                }
                
                _patchLogger.LogInfo("Process check completed - ready to proceed with file operations");
                _patchLogger.LogInfo("========================================================================");
            }
            catch (PatchException)
            {
                // This catch must come before the general one; without it the PatchException
                // thrown above would be absorbed as an unexpected error and patching would go on
                // while the processes are still running.
                throw; // Re-throw PatchException as-is
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while checking/terminating processes for module {Module}", moduleName);
                _patchLogger.LogError(ex, "Unexpected error during process termination check");
                
                // Don't fail the patch for unexpected errors in process checking
                progress?.Report($"{moduleName ?? "Unknown Module"}: WARNING: Could not verify process status");
                // After this warning the method returns normally, so the caller proceeds to file
                // operations.
                _patchLogger.LogWarning("Proceeding with patch despite process check error. File operations may fail if process is holding locks.");
            }
        }

        /// <summary>
        /// Attempts to stop a service with user retry prompt on failure
        /// </summary>
        /// <param name="serviceName">Name of the service to stop</param>
        /// <param name="moduleName">Name of the module associated with the service</param>
        /// <returns>Task representing the asynchronous operation</returns>
        private async Task<bool> StopServiceWithRetryAsync(string serviceName, string moduleName)
        {
            // manualAttempts counts passes through the outer loop; pass 1 is the automatic burst,
            // and each later pass is one retry the user approved.
            var manualAttempts = 0; // Track manual retry attempts
            var maxManualAttempts = this._serviceManualAttempts; // Manual retry attempts after the initial automatic attempts
            // For example, with _serviceInternalRetries = 2 and _serviceManualAttempts = 3, the
            // total is 2 + 1 + 2 = 5: three automatic stops, then up to two manual ones.
            var totalPossibleAttempts = _serviceInternalRetries + 1 + (maxManualAttempts - 1);

            _patchLogger.LogInfo("Starting service stop with retry: {0} (Max total attempts: {1})", serviceName, totalPossibleAttempts);

            // If _serviceManualAttempts is zero or less, the loop never runs and the final throw
            // is reached without any stop attempt.
            while (manualAttempts < maxManualAttempts)
            {
                manualAttempts++;
                
                // Automatic retry logic for stop operations (attempts 1-_serviceInternalRetries)
                var maxInternalRetries = _serviceInternalRetries;
                bool success = false;
                
                // First attempt is always the "first try"
                if (manualAttempts == 1)
                {
                    // Use automatic retries for the first attempt
                    for (int internalAttempt = 0; internalAttempt <= maxInternalRetries; internalAttempt++)
                    {
                        // The first automatic attempt runs at once and each later one waits 10
                        // seconds, so two internal retries add 20 seconds before the first failure
                        // is reported.
                        if (internalAttempt > 0)
                        {
                            _patchLogger.LogInfo("Waiting 10 seconds before internal retry attempt {0}/{1} for service: {2}", 
                                internalAttempt, maxInternalRetries, serviceName);
                            await Task.Delay(TimeSpan.FromSeconds(10));
                        }
                        
                        _logger.LogInformation("Attempting to stop service: {Service} (Automatic attempt {Attempt}/{MaxAutomatic})", 
                            serviceName, internalAttempt + 1, maxInternalRetries + 1);
                        _patchLogger.LogInfo("Attempting to stop service: {0} (Automatic attempt {1}/{2})", 
                            serviceName, internalAttempt + 1, maxInternalRetries + 1);

                        // A false result moves on to the next automatic attempt; after the last
                        // one the loop ends and control falls through to the failure handling
                        // below. Exceptions from StopServiceAsync are not caught in this method
                        // and reach the caller unchanged.
                        success = await _serviceController.StopServiceAsync(serviceName);
                        
                        if (success)
                        {
                            _patchLogger.LogInfo("Successfully stopped service: {0}", serviceName);
                            return true;
                        }
                        else if (internalAttempt < maxInternalRetries)
                        {
                            // The warning is skipped on the last automatic attempt because no
                            // further automatic try follows it.
                            _logger.LogWarning("Failed to stop service: {Service}, will retry automatically in 10 seconds (Attempt {Attempt}/{Max})", 
                                serviceName, internalAttempt + 1, maxInternalRetries + 1);
                            _patchLogger.LogWarning("Failed to stop service: {0}, will retry automatically in 10 seconds (Attempt {1}/{2})", 
                                serviceName, internalAttempt + 1, maxInternalRetries + 1);
                        }
                    }
                }
                else
                {
                    // Wait 10 seconds before manual retry attempt
                    _patchLogger.LogInfo("Waiting 10 seconds before manual retry attempt for service: {0}", serviceName);
                    // This delay comes before every manual stop, after the user has already chosen
                    // to retry in the dialog.
                    await Task.Delay(TimeSpan.FromSeconds(10));

                    // Manual retry logic for subsequent attempts
                    var totalAttemptCount = maxInternalRetries + 1 + (manualAttempts - 1);
                    // Manual retry numbers start at 1 on pass 2; in the example, pass 3 logs
                    // manual retry 2/2 and total attempt 5/5.
                    _logger.LogInformation("Attempting to stop service: {Service} (Manual retry {ManualAttempt}/{MaxManual}, Total attempt {TotalAttempt}/{MaxTotal})", 
                        serviceName, manualAttempts - 1, maxManualAttempts - 1, totalAttemptCount, totalPossibleAttempts);
                    _patchLogger.LogInfo("Attempting to stop service: {0} (Manual retry {1}/{2}, Total attempt {3}/{4})", 
                        serviceName, manualAttempts - 1, maxManualAttempts - 1, totalAttemptCount, totalPossibleAttempts);

                    success = await _serviceController.StopServiceAsync(serviceName);

                    if (success)
                    {
                        _patchLogger.LogInfo("Successfully stopped service: {0}", serviceName);
                        return true;
                    }
                }

                // Calculate actual attempt count (automatic + manual)
                var actualAttemptCount = manualAttempts == 1 
                    ? maxInternalRetries + 1  // For first manual attempt, we've already done the automatic attempts
                    : maxInternalRetries + 1 + (manualAttempts - 1); // For retries, add the initial automatic attempts to the retry count
                
                // actualAttemptCount equals the automatic burst size on pass 1 and matches
                // totalAttemptCount on manual passes, giving 3, then 4, then 5 in the example.
                _logger.LogWarning("Failed to stop service: {Service} (Total attempt {CurrentAttempt}/{MaxTotal})", 
                    serviceName, actualAttemptCount, totalPossibleAttempts);
                _patchLogger.LogWarning("Failed to stop service: {0} (Total attempt {1}/{2})", 
                    serviceName, actualAttemptCount, totalPossibleAttempts);

                // Check if dialog service is available (silent mode doesn't provide one)
                if (_dialogService == null)
                {
                    // In silent mode, we don't show dialogs - just fail with detailed message
                    _patchLogger.LogInfo("Silent mode detected: No dialog service available");
                    // Without a dialog service the method throws right after the automatic burst,
                    // before the exhaustion check, so silent mode never makes a manual attempt;
                    // the count in the message is the size of the automatic burst.
                    var errorMessage = $"Failed to stop service {serviceName} after {actualAttemptCount} retry attempts in silent mode";
                    _patchLogger.LogError(new Exception(errorMessage), "Service stop failed in silent mode: " + serviceName);
                    throw new ServiceControlException(serviceName, $"Failed to stop service '{serviceName}' after {actualAttemptCount} automatic retry attempts. " +
                        "Service may be hung or have pending operations. Installation will be rolled back.");
                }

                // If we've exhausted all attempts, throw immediately
                if (manualAttempts >= maxManualAttempts)
                {
                    // The exhaustion check comes after the attempt, so the last manual stop is
                    // always tried before throwing, and no dialog follows it.
                    _patchLogger.LogError(new Exception($"Failed to stop service {serviceName} after {totalPossibleAttempts} total attempts ({_serviceInternalRetries + 1} automatic + {maxManualAttempts - 1} manual retries)"), "Service stop failed: " + serviceName);
                    throw new ServiceControlException(serviceName, $"Failed to stop service after {totalPossibleAttempts} total attempts");
                }

                // Determine if this is a rollback operation (no specific module context)
                // Rollback operations often have null/empty moduleName or pass "Rollback"
                var isRollback = string.IsNullOrEmpty(moduleName) ||
                                 moduleName.Equals("All Modules", StringComparison.OrdinalIgnoreCase) ||
                                 moduleName.Equals("Rollback", StringComparison.OrdinalIgnoreCase);

                // Create shorter, more user-friendly message for rollback operations
                var message = isRollback
                    ? (manualAttempts == 1
                        ? $"The service could not be stopped after {_serviceInternalRetries + 1} automatic attempts. This may prevent files from being updated."
                        : $"The service could not be stopped. This may prevent files from being updated.")
                    : (manualAttempts == 1
                        ? $"The service could not be stopped after {_serviceInternalRetries + 1} automatic attempts. This may prevent files from being updated for module '{moduleName}'."
                        : $"The service could not be stopped. This may prevent files from being updated for module '{moduleName}'.");

                // Show retry dialog to user (moduleName can be null for rollback operations)
                var userChoice = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName, 
                    "Stop", 
                    message);

                // The rollback phases here pass "Rollback", so their dialogs leave out the module
                // name. Only the first dialog mentions the automatic attempts, because later
                // dialogs follow a single manual attempt. A true answer loops back for another
                // manual pass.
                if (userChoice)
                {
                    _patchLogger.LogInfo("User chose to manually retry stopping service: {0}", serviceName);
                }
                else
                {
                    // Cancelling ends the method with an exception; the rollback stop phase
                    // catches it and only marks this service as failed.
                    _patchLogger.LogError(new Exception($"User cancelled patch installation when service {serviceName} failed to stop"), "User cancelled installation");
                    throw new ServiceControlException(serviceName, "User cancelled patch installation");
                }
            }

            // Reached only when no manual attempts are configured
            throw new ServiceControlException(serviceName, "Failed to stop service");
        }
    }
}
