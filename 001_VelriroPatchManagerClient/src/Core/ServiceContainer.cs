using System.ServiceProcess;
using Velriro.PatchManager.Client.Services;
using Velriro.PatchManager.Shared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ILogger = Microsoft.Extensions.Logging.ILogger;
#pragma warning disable CA1416

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Professional service container for dependency injection.
    ///
    /// Provides lightweight dependency injection container implementing singleton
    /// and factory patterns for service management. Handles lifecycle management
    /// and automatic disposal of services implementing IDisposable.
    ///
    /// Registration includes:
    /// - Core services (PatchLogger, RegistryManager, ServiceController)
    /// - Utility services (BackupManager, HashCache)
    /// - Dialog services (UI services for Avalonia)
    /// - Engine services (PatchEngine with all dependencies)
    ///
    /// Usage:
    ///   var logger = ServiceContainer.Instance.GetService&lt;IPatchLogger&gt;();
    ///   var engine = ServiceContainer.GetPatchEngine();
    ///   var silentEngine = ServiceContainer.GetPatchEngine(isSilentMode: true);
    ///
    /// Thread-safe singleton with lazy initialization.
    /// </summary>
    public sealed class ServiceContainer
    {
        #region Singleton Implementation

        /// <summary>
        /// Written only inside the lock in the getter; the first null check runs without the lock
        /// so later reads skip locking.
        /// </summary>
        private static ServiceContainer? _instance;
        private static readonly object _lock = new();

        /// <summary>
        /// Gets the singleton instance of the service container.
        /// </summary>
        public static ServiceContainer Instance
        {
            get
            {
                if (_instance is null)
                {
                    lock (_lock)
                    {
                        // The second check under the lock stops two threads that both saw null
                        // from each building a container.
                        _instance ??= new ServiceContainer();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Holds cached singletons and RegisterInstance values; GetService checks this before the
        /// factories, so an instance here shadows any factory for the same type.
        /// </summary>
        private readonly Dictionary<Type, object> _services = new();
        /// <summary>
        /// RegisterSingleton and RegisterTransient both store here and are stored identically;
        /// which types get cached is decided only by IsSingletonType.
        /// </summary>
        private readonly Dictionary<Type, Func<object>> _factories = new();

        #endregion

        #region Constructor

        private ServiceContainer()
        {
            // The factories are only stored here, not run, so nothing is built until the first
            // GetService call.
            RegisterServices();
        }

        #endregion

        #region Service Registration

        /// <summary>
        /// Registers all services with the container.
        /// </summary>
        private void RegisterServices()
        {
            // Register core services as singletons
            RegisterSingleton<IPatchLogger>(() => new PatchLogger());

            // Register other singleton services
            RegisterSingleton(() => new HashCache(NullLogger<HashCache>.Instance));

            // Register dialog services first so they can be used by PatchEngine
            RegisterSingleton<IServiceOperationDialogService>(() => new ServiceOperationDialogService());

            // Register file-in-use dialog service
            RegisterSingleton<IFileInUseDialogService>(() => new FileInUseDialogService());

            // Register rollback dialog service
            RegisterSingleton<IRollbackDialogService>(() => new RollbackDialogService());

            // Register transient services with proper dependency injection
            RegisterTransient<PatchEngine>(() =>
            {
                // These resolve through the cache, so every engine shares one logger, hash cache
                // and dialog set, while the managers below are new for each engine.
                var logger = GetService<IPatchLogger>();
                var hashCache = GetService<HashCache>();
                var dialogService = GetService<IServiceOperationDialogService>();
                var fileInUseDialogService = GetService<IFileInUseDialogService>();
                var rollbackDialogService = GetService<IRollbackDialogService>();

                var engineLogger = NullLogger<PatchEngine>.Instance;
                var registryLogger = NullLogger<RegistryManager>.Instance;
                var svcLogger = NullLogger<ServiceController>.Instance;
                var backupLogger = NullLogger<BackupManager>.Instance;
                var processLogger = NullLogger<ProcessManager>.Instance;

                // Create service dependencies with correct constructor order
                var registryManager = new RegistryManager(registryLogger, logger, null); // logger, patchLogger
                // The helpers are built inline rather than resolved through the container, so the
                // engine does not use the BackupManager, ServiceController, RegistryManager or
                // ProcessManager registrations.
                var serviceController = new ServiceController(svcLogger, logger); // logger, patchLogger
                var backupManager = new BackupManager(backupLogger, logger, hashCache); // logger, patchLogger, hashCache
                var processManager = new ProcessManager(processLogger, logger); // logger, patchLogger

                // Create PatchEngine with correct constructor order, including dialog services
                return new PatchEngine(
                    engineLogger,           // logger
                    logger,                 // patchLogger
                    registryManager,        // registryManager
                    serviceController,      // serviceController
                    backupManager,          // backupManager
                    hashCache,              // hashCache
                    processManager,         // processManager
                    dialogService,          // serviceOperationDialogService
                    fileInUseDialogService, // fileInUseDialogService
                    rollbackDialogService,  // rollbackDialogService
                    3,                      // fileAutomaticRetries (default interactive mode)
                    3,                      // fileManualRetries
                    4,                      // serviceInternalRetries
                    4                       // serviceManualAttempts
                );
            });

            // Transient: each call builds a new BackupManager, but it receives the shared
            // singleton HashCache.
            RegisterTransient<BackupManager>(() =>
            {
                var logger = GetService<IPatchLogger>();
                var hashCache = GetService<HashCache>();
                var backupLogger = NullLogger<BackupManager>.Instance;
                return new BackupManager(backupLogger, logger, hashCache);
            });

            // Each call returns a new controller with its own handle cache, and the container
            // never disposes it; the caller has to.
            RegisterTransient<ServiceController>(() =>
            {
                var logger = GetService<IPatchLogger>();
                var svcLogger = NullLogger<ServiceController>.Instance;
                return new ServiceController(svcLogger, logger);
            });

            RegisterTransient<RegistryManager>(() =>
            {
                var logger = GetService<IPatchLogger>();
                var registryLogger = NullLogger<RegistryManager>.Instance;
                return new RegistryManager(registryLogger, logger, null);
            });

            RegisterTransient<ProcessManager>(() =>
            {
                var logger = GetService<IPatchLogger>();
                var processLogger = NullLogger<ProcessManager>.Instance;
                return new ProcessManager(processLogger, logger);
            });
        }

        /// <summary>
        /// Registers a singleton service.
        /// </summary>
        public void RegisterSingleton<T>(Func<T> factory) where T : class
        {
            // The registration kind is not recorded; caching depends on T being listed in
            // IsSingletonType, so a new singleton type must be added there too.
            _factories[typeof(T)] = () => factory();
        }

        /// <summary>
        /// Registers a transient service.
        /// </summary>
        public void RegisterTransient<T>(Func<T> factory) where T : class
        {
            _factories[typeof(T)] = () => factory();
        }

        /// <summary>
        /// Registers a service instance.
        /// </summary>
        public void RegisterInstance<T>(T instance) where T : class
        {
            // Replaces any earlier instance of T and takes precedence over a registered factory.
            _services[typeof(T)] = instance;
        }

        #endregion

        #region Service Resolution

        /// <summary>
        /// Gets a service instance of the specified type.
        /// </summary>
        public T GetService<T>() where T : class
        {
            var type = typeof(T);
            
            // Check if we have a registered instance
            if (_services.TryGetValue(type, out var instance))
            {
                // Throws InvalidCastException if a different type was stored under this key.
                return (T)instance;
            }
            
            // Check if we have a factory
            if (_factories.TryGetValue(type, out var factory))
            {
                // Nothing is locked, so two threads that both miss the cache can each run a
                // singleton factory, and the last write into _services wins.
                var service = factory();
                
                // Cache singleton services
                if (IsSingletonType<T>())
                {
                    // Only the types listed in IsSingletonType are cached; every other factory
                    // runs again on each call.
                    _services[type] = service;
                }
                
                return (T)service;
            }
            
            // Also thrown after Dispose, which clears both dictionaries.
            throw new InvalidOperationException($"Service of type {type.Name} is not registered.");
        }

        /// <summary>
        /// Determines if a type should be treated as a singleton.
        /// </summary>
        private bool IsSingletonType<T>() => 
            typeof(T) == typeof(IPatchLogger) ||
            typeof(T) == typeof(HashCache) ||
            typeof(T) == typeof(IServiceOperationDialogService) ||
            typeof(T) == typeof(IFileInUseDialogService) ||
            typeof(T) == typeof(IRollbackDialogService);

        #endregion

        #region Convenience Methods

        /// <summary>
        /// Gets the patch logger instance.
        /// </summary>
        public static IPatchLogger GetPatchLogger()
        {
            // Returns the same logger instance every time, the one the engines write to.
            return Instance.GetService<IPatchLogger>();
        }
        
        /// <summary>
        /// Gets the patch engine instance with optional silent mode configuration.
        /// </summary>
        /// <param name="isSilentMode">Whether to configure the engine for silent mode (no user prompts)</param>
        public static PatchEngine GetPatchEngine(bool isSilentMode = false)
        {
            // For silent mode, we need to create a new instance with different retry configuration
            if (isSilentMode)
            {
                // Bypasses the container's factory, so every silent-mode call builds a new engine
                // and new helpers.
                return GetSilentModePatchEngine();
            }
            
            
            // Transient, so each call builds a new engine with new registry, service, backup and
            // process managers.
            return Instance.GetService<PatchEngine>();
        }
        
        /// <summary>
        /// Creates a PatchEngine configured for silent mode operation.
        /// </summary>
        private static PatchEngine GetSilentModePatchEngine()
        {
            var logger = Instance.GetService<IPatchLogger>();
            // Silent engines share the interactive engines' logger and hash cache.
            var hashCache = Instance.GetService<HashCache>();
            
            // Create all dependencies manually for silent mode
            var engineLogger = NullLogger<PatchEngine>.Instance;
            var registryLogger = NullLogger<RegistryManager>.Instance;
            var svcLogger = NullLogger<ServiceController>.Instance;
            var backupLogger = NullLogger<BackupManager>.Instance;
            var processLogger = NullLogger<ProcessManager>.Instance;

            var registryManager = new RegistryManager(registryLogger, logger, null);
            var serviceController = new ServiceController(svcLogger, logger);
            var backupManager = new BackupManager(backupLogger, logger, hashCache);
            var processManager = new ProcessManager(processLogger, logger);
            
            // A first attempt and 4 retries make the 5 automatic attempts this text promises.
            logger.LogInfo("Configuring PatchEngine for SILENT MODE with 5 automatic retries per operation");
            
            // Create PatchEngine with silent mode configuration, no dialog services
            return new PatchEngine(
                engineLogger,          // logger
                logger,                // patchLogger
                registryManager,       // registryManager
                serviceController,     // serviceController
                backupManager,         // backupManager
                hashCache,             // hashCache
                processManager,        // processManager
                null,                  // serviceOperationDialogService (null for silent mode)
                null,                  // fileInUseDialogService (null for silent mode)
                null,                  // rollbackDialogService (null for silent mode)
                fileAutomaticRetries: 4,
                fileManualRetries: 1,
                serviceInternalRetries: 4,
                serviceManualAttempts: 1
            );
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes all registered services that implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            // Only cached singletons and registered instances live here; transient services handed
            // out to callers are never disposed by the container.
            foreach (var service in _services.Values)
            {
                if (service is IDisposable disposable)
                {
                    try
                    {
                        // Errors are swallowed so one failing service does not stop the rest from
                        // being disposed.
                        disposable.Dispose();
                    }
                    catch
                    {
                        // Ignore disposal errors during cleanup
                    }
                }
            }
            _services.Clear();
            // After this, every GetService call throws because no factories remain. The Instance
            // getter still returns this same emptied container.
            _factories.Clear();
        }

        #endregion
    }
}
