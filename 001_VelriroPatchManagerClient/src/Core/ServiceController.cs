/*
 * Stops, starts, restarts and queries Windows services by name. Every public operation resolves a
 * System.ServiceProcess controller through GetOrCreateController, which caches one controller per
 * name and returns null for a service that is not installed; the stop and start paths treat that
 * null as success. A state change is requested, then polled by WaitForServiceStatus until the
 * target status is reached or the timeout runs out, and each successful change is followed by a
 * fixed 10 second pause. Stopping a service first stops its running dependent services, each with
 * its own timeout. Dispose releases the cached controllers.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Manages Windows services for patch installation operations.
///
/// Provides service lifecycle management with dependency handling:
/// - Stop/start services with timeout handling
/// - Dependent services are stopped first
/// - Service status queries
/// - Async/await pattern for UI responsiveness
///
/// Critical for patch installation to prevent file locking during DLL replacement.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceController : IDisposable
{
    private readonly ILogger<ServiceController> _logger;
    private readonly IPatchLogger _patchLogger;
    /// <summary>
    /// Keyed by the name exactly as passed in, with the default case-sensitive comparer, so names
    /// differing only in case get separate entries. Only names whose lookup succeeded are stored.
    /// </summary>
    private readonly Dictionary<string, System.ServiceProcess.ServiceController?> _controllers = new();
    /// <summary>
    /// Used for each separate wait when the caller passes no timeout, so a stop that also stops
    /// dependents can take several times two minutes plus the 10 second pauses.
    /// </summary>
    private readonly TimeSpan _defaultTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// ERROR_SERVICE_DOES_NOT_EXIST, the Win32 error inside the exception for a missing service.
    /// </summary>
    private const int ServiceDoesNotExist = 1060;

    /// <summary>
    /// Both loggers are required: _logger gets diagnostic entries, while _patchLogger receives the
    /// progress and wait messages.
    /// </summary>
    public ServiceController(ILogger<ServiceController> logger, IPatchLogger patchLogger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _patchLogger = patchLogger ?? throw new ArgumentNullException(nameof(patchLogger));
    }

    /// <summary>
    /// Completes with true when the service ends up stopped or is not installed, and false when it
    /// cannot be stopped, times out or throws. Exceptions inside the work, including lookup errors
    /// other than a missing service, are logged and turned into false. The work runs through
    /// Task.Run because the status polling blocks with Thread.Sleep.
    /// </summary>
    public async Task<bool> StopServiceAsync(string serviceName, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(serviceName);
        _logger.LogInformation("Stopping service: {Service}", serviceName);
        _patchLogger.LogInfo("Initiating service stop: {0}", serviceName);

        var result = await Task.Run(async () =>
        {
            try
            {
                var controller = GetOrCreateController(serviceName);
                if (controller is null)
                {
                    _logger.LogWarning("Service {Service} not found on this machine", serviceName);
                    _patchLogger.LogWarning("Service {0} not found on this machine. Proceeding without stopping service.",
                        serviceName);
                    return true; // Not an error - service might not exist
                }

                var status = controller.Status;
                _logger.LogDebug("Current service status: {Status}", status);

                if (status == ServiceControllerStatus.Stopped)
                {
                    _logger.LogInformation("Service {Service} is already stopped", serviceName);
                    // Even an already stopped service gets the pause, so every true result for an
                    // installed service arrives at least 10 seconds after the call.
                    _patchLogger.LogInfo("Service {0} is already stopped, waiting 10 seconds for file handles to release...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(10)); // Brief wait for file handles to release
                    return true;
                }

                if (status == ServiceControllerStatus.StopPending)
                {
                    _logger.LogInformation("Service {Service} is already stopping", serviceName);
                    _patchLogger.LogInfo("Service {0} is already in StopPending state, waiting for completion...", serviceName);
                    // A stop already in progress is only waited for, and no second Stop request is
                    // sent.
                    var stopped = WaitForServiceStatus(controller, ServiceControllerStatus.Stopped, serviceName, timeout ?? _defaultTimeout, "stop");
                    if (stopped)
                    {
                        _patchLogger.LogInfo("Waiting 10 seconds for service {0} to fully stop...", serviceName);
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                    return stopped;
                }

                // Checked before the dependents loop, so a service that refuses stop requests
                // leaves its dependents running.
                if (!controller.CanStop)
                {
                    _logger.LogError("Service {Service} cannot be stopped", serviceName);
                    return false;
                }

                // Stop dependent services first
                var dependentServices = controller.DependentServices;
                // DependentServices yields new controller objects, not cached ones, and the using
                // declaration disposes each one at the end of its iteration. Dependents are
                // stopped one after another. A dependent that fails to stop is only logged by
                // StopService, and the main service is still stopped afterwards.
                foreach (var dependent in dependentServices)
                {
                    using var dependentController = dependent;
                    if (dependent.Status != ServiceControllerStatus.Stopped)
                    {
                        _logger.LogInformation("Stopping dependent service: {Service}", dependent.ServiceName);
                        // Blocking call: StopService polls and sleeps on this thread-pool thread,
                        // including its own 10 second pause.
                        StopService(dependent, timeout ?? _defaultTimeout);
                    }
                }

                // Stop the main service
                controller.Stop();
                // On a timeout, WaitForServiceStatus has already logged the error, and the method
                // returns false without the pause.
                var wasStopped = WaitForServiceStatus(controller, ServiceControllerStatus.Stopped, serviceName, timeout ?? _defaultTimeout, "stop");

                if (wasStopped)
                {
                    _logger.LogInformation("Service {Service} stopped successfully", serviceName);
                    _patchLogger.LogInfo("Waiting 10 seconds for service {0} to fully stop...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(10)); // Extra buffer for file handles to release
                }
                
                return wasStopped;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop service {Service}", serviceName);
                return false;
            }
        });
        
        return result;
    }

    /// <summary>
    /// Mirrors StopServiceAsync: true for a missing service, an already running one, or one that
    /// reaches Running within the timeout, and false otherwise. Dependent services are not handled
    /// here. A Start request the service manager rejects throws and is caught and returned as
    /// false.
    /// </summary>
    public async Task<bool> StartServiceAsync(string serviceName, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(serviceName);
        _logger.LogInformation("Starting service: {Service}", serviceName);

        var result = await Task.Run(async () =>
        {
            try
            {
                var controller = GetOrCreateController(serviceName);
                if (controller is null)
                {
                    _logger.LogWarning("Service {Service} not found on this machine", serviceName);
                    _patchLogger.LogWarning("Service {0} not found on this machine. Proceeding without starting service.",
                        serviceName);
                    return true; // Not an error - service might not exist
                }

                var status = controller.Status;
                _logger.LogDebug("Current service status: {Status}", status);

                if (status == ServiceControllerStatus.Running)
                {
                    _logger.LogInformation("Service {Service} is already running", serviceName);
                    _patchLogger.LogInfo("Service {0} is already running, waiting 10 seconds for stabilization...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(10)); // Brief wait for services to stabilize
                    return true;
                }

                if (status == ServiceControllerStatus.StartPending)
                {
                    _logger.LogInformation("Service {Service} is already starting", serviceName);
                    _patchLogger.LogInfo("Service {0} is already in StartPending state, waiting for completion...", serviceName);
                    var started = WaitForServiceStatus(controller, ServiceControllerStatus.Running, serviceName, timeout ?? _defaultTimeout, "start");
                    if (started)
                    {
                        _patchLogger.LogInfo("Waiting 10 seconds for service {0} to fully start...", serviceName);
                        await Task.Delay(TimeSpan.FromSeconds(10));
                    }
                    return started;
                }

                controller.Start();
                var wasStarted = WaitForServiceStatus(controller, ServiceControllerStatus.Running, serviceName, timeout ?? _defaultTimeout, "start");

                if (wasStarted)
                {
                    _logger.LogInformation("Service {Service} started successfully", serviceName);
                    _patchLogger.LogInfo("Waiting 10 seconds for service {0} to fully start...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(10)); // Extra buffer for service initialization
                }
                
                return wasStarted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start service {Service}", serviceName);
                return false;
            }
        });
        
        return result;
    }

    /// <summary>
    /// Runs the stop and then the start with the same timeout passed to each, so a successful
    /// restart of an installed service takes at least 20 seconds. A null name is not checked here;
    /// StopServiceAsync rejects it, and the exception propagates through the await.
    /// </summary>
    public async Task<bool> RestartServiceAsync(string serviceName, TimeSpan? timeout = null)
    {
        _logger.LogInformation("Restarting service: {Service}", serviceName);

        // Stop the service
        var stopped = await StopServiceAsync(serviceName, timeout);
        if (!stopped)
        {
            _logger.LogError("Failed to stop service {Service} for restart", serviceName);
            return false;
        }

        // Start the service
        var started = await StartServiceAsync(serviceName, timeout);
        if (!started)
        {
            _logger.LogError("Failed to start service {Service} after stop", serviceName);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null both for a service that is not installed and for any lookup or query error, so
    /// callers cannot tell the two apart. Errors go to _logger only.
    /// </summary>
    public ServiceControllerStatus? GetServiceStatus(string serviceName)
    {
        ArgumentNullException.ThrowIfNull(serviceName);

        try
        {
            var controller = GetOrCreateController(serviceName);
            if (controller is null)
            {
                return null;
            }

            controller.Refresh();
            return controller.Status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get service status for {Service}", serviceName);
            return null;
        }
    }

    /// <summary>
    /// Gets or creates a controller as a side effect, so the name is cached if it exists. A lookup
    /// error other than a missing service, such as a denied access, counts as existing, so that
    /// the stop or start that follows reports it.
    /// </summary>
    public bool ServiceExists(string serviceName)
    {
        ArgumentNullException.ThrowIfNull(serviceName);

        try
        {
            var controller = GetOrCreateController(serviceName);
            return controller is not null;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Runs the lookup synchronously on the calling thread and wraps the result in a completed
    /// task.
    /// </summary>
    public Task<bool> ServiceExistsAsync(string serviceName)
    {
        return Task.FromResult(ServiceExists(serviceName));
    }

    /// <summary>
    /// Returns one of three things: the cached controller after a refresh, a newly created and
    /// cached controller for an installed service, or null when the service manager reports
    /// ServiceDoesNotExist. Any other failure is logged and rethrown. ServiceExists turns that into
    /// true, and the stop, start and status methods turn it into false or null.
    /// </summary>
    private System.ServiceProcess.ServiceController? GetOrCreateController(string serviceName)
    {
        try
        {
            // Entries stay until Dispose, so later calls for the same name reuse the controller
            // without repeating the creation-time lookup.
            if (_controllers.TryGetValue(serviceName, out var existingController))
            {
                existingController?.Refresh();
                return existingController;
            }

            var controller = new System.ServiceProcess.ServiceController(serviceName);
            // Reading Status makes the service manager look up the service, so a missing name
            // fails here and is never cached; the controller is then disposed.
            try
            {
                _ = controller.Status; // This will throw if service doesn't exist
            }
            catch
            {
                controller.Dispose();
                throw;
            }
            _controllers[serviceName] = controller;
            return controller;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ServiceDoesNotExist })
        {
            // Service doesn't exist
            return null;
        }
        catch (Exception ex)
        {
            // Any other lookup error, such as a denied access, is not a missing service
            _logger.LogError(ex, "Error creating service controller for {Service}", serviceName);
            throw;
        }
    }

    /// <summary>
    /// Polls every 5 seconds until the controller reports targetStatus, returning true at once, or
    /// returns false when the elapsed time reaches the timeout. With a 12 second timeout, the
    /// status is read at about 0, 5 and 10 seconds, the last sleep is cut to the remaining 2
    /// seconds, and the loop then ends. It blocks the calling thread, and its callers run it inside
    /// Task.Run.
    /// </summary>
    private bool WaitForServiceStatus(System.ServiceProcess.ServiceController controller, ServiceControllerStatus targetStatus, string serviceName, TimeSpan timeout, string operation)
    {
        var stopwatch = Stopwatch.StartNew();
        var checkInterval = TimeSpan.FromSeconds(5); // Check every 5 seconds (reduced polling frequency)
        var lastProgressLog = TimeSpan.Zero;
        var progressInterval = TimeSpan.FromSeconds(10); // Log progress every 10s (reduced log spam)
        
        while (stopwatch.Elapsed < timeout)
        {
            controller.Refresh();

            if (controller.Status == targetStatus)
            {
                stopwatch.Stop();
                _patchLogger.LogInfo("Service {0} reached {1} status after {2:F1} seconds", serviceName, targetStatus, stopwatch.Elapsed.TotalSeconds);
                return true;
            }
            
            // Show waiting message every 10 seconds
            if (stopwatch.Elapsed - lastProgressLog >= progressInterval)
            {
                _patchLogger.LogInfo("Waiting for service {0} to {1}... ({2:F0}s elapsed, current status: {3})", serviceName, operation, stopwatch.Elapsed.TotalSeconds, controller.Status);
                lastProgressLog = stopwatch.Elapsed;
            }

            // Calculate remaining time and sleep for appropriate interval
            var remainingTime = timeout - stopwatch.Elapsed;
            // Capping the sleep at the remaining time keeps the total wait close to timeout
            // instead of overshooting by up to one full interval.
            var sleepInterval = remainingTime < checkInterval ? remainingTime : checkInterval;
            
            if (sleepInterval > TimeSpan.Zero)
            {
                Thread.Sleep(sleepInterval);
            }
        }

        stopwatch.Stop();
        _logger.LogError("Timeout waiting for service {Service} to {Operation} after {Elapsed} seconds",
            serviceName, operation, stopwatch.Elapsed.TotalSeconds);
        
        // Report timeout through the patch logger
        _patchLogger.LogError(new System.TimeoutException($"Service {serviceName} did not reach {targetStatus} status within {timeout.TotalSeconds} seconds"), 
            $"Service {operation} timeout");
            
        return false;
    }

    /// <summary>
    /// Stops one dependent service synchronously. It skips a service that is already stopped or
    /// refuses stop requests, and pauses 10 seconds after a successful stop. Exceptions become
    /// warnings and a timeout only logs, so the caller never learns whether the dependent stopped.
    /// </summary>
    private void StopService(System.ServiceProcess.ServiceController controller, TimeSpan timeout)
    {
        try
        {
            if (controller.Status != ServiceControllerStatus.Stopped && controller.CanStop)
            {
                controller.Stop();
                var stopped = WaitForServiceStatus(controller, ServiceControllerStatus.Stopped, controller.ServiceName, timeout, "stop");
                if (stopped)
                {
                    _patchLogger.LogInfo("Waiting 10 seconds for dependent service {0} to fully stop...", controller.ServiceName);
                    Thread.Sleep(TimeSpan.FromSeconds(10)); // Extra buffer for dependent services
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop dependent service {Service}", controller.ServiceName);
        }
    }

    /// <summary>
    /// Disposes only the cached controllers and empties the cache, so a later call for the same
    /// name creates and looks up a fresh controller.
    /// </summary>
    public void Dispose()
    {
        foreach (var controller in _controllers.Values)
        {
            try
            {
                // Dependent controllers from DependentServices are not in this cache; StopServiceAsync
                // disposes them.
                controller?.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
        _controllers.Clear();
    }
}
