/*
 * Reads values under HKEY_LOCAL_MACHINE to find which configured modules are installed, at what
 * version and where, and writes version strings back after a patch. A dictionary of per-module
 * registry settings drives every lookup; it is passed to the constructor or replaced through
 * UpdateModuleConfigurations. GetModuleInfo takes a module's settings and tries its 64-bit path
 * strings, then its 32-bit ones; each attempt reads the install path, the version and any custom
 * values through GetRegistryValue. The three convenience getters and DetectAllModules all go
 * through GetModuleInfo, so every call reads the registry again. Apart from null arguments,
 * failures are logged and turned into null or false rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Manages Windows registry operations for detecting Velriro Forensic Tools modules and their version information.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class RegistryManager : IDisposable
    {
        /// <summary>
        /// Gets short structured messages, while the step-by-step detection trace goes to
        /// _patchLogger through LogDetailed.
        /// </summary>
        private readonly ILogger<RegistryManager> _logger;
        private readonly IPatchLogger _patchLogger;
        private readonly List<RegistryKey> _openKeys = new();
        /// <summary>
        /// Maps a module name to where its install path, version, service names and custom values
        /// live in the registry. When the constructor creates the map, lookups are ordinal and
        /// case-sensitive. A map supplied by the caller is held by reference and keeps its own
        /// comparer.
        /// </summary>
        private readonly Dictionary<string, ModuleRegistryConfig> _moduleConfigurations;

        public RegistryManager(ILogger<RegistryManager> logger, IPatchLogger patchLogger, Dictionary<string, ModuleRegistryConfig>? moduleConfigurations = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _patchLogger = patchLogger ?? throw new ArgumentNullException(nameof(patchLogger));
            // A null map becomes empty. With an empty map, DetectAllModules returns an empty list
            // after its informational scan, and GetModuleInfo returns null for every name.
            _moduleConfigurations = moduleConfigurations ?? new Dictionary<string, ModuleRegistryConfig>();

            _patchLogger.LogInfo("========================================");
            _patchLogger.LogInfo("REGISTRY MANAGER INITIALIZED");
            _patchLogger.LogInfo("========================================");
            _patchLogger.LogInfo("Module Configurations Loaded: {0} modules", _moduleConfigurations.Count);
            foreach (var key in _moduleConfigurations.Keys)
            {
                _patchLogger.LogInfo("  - {0}", key);
            }
            _patchLogger.LogInfo("");
        }

        /// <summary>
        /// Gets module information from registry
        /// </summary>
        public ModuleInfo? GetModuleInfo(string moduleName)
        {
            // A null name throws here, unlike the later failures, which are logged and end as
            // null.
            ArgumentNullException.ThrowIfNull(moduleName);

            _logger.LogInformation("Getting module info for: {Module}", moduleName);
            
            try
            {
                // Get registry config for this module from JSON
                var registryConfig = GetModuleRegistryConfig(moduleName);
                // A name missing from the map returns null, the same as a module absent from the
                // registry, so callers cannot tell the two apart from the return value alone.
                if (registryConfig == null)
                {
                    _logger.LogInformation("Module {Module} is not configured for this patch", moduleName);
                    return null;
                }

                var moduleInfo = GetModuleInfoFromRegistryConfig(moduleName, registryConfig);
                if (moduleInfo != null)
                {
                    return moduleInfo;
                }
                
                _logger.LogWarning("Module {Module} not found in registry", moduleName);
                return null;
            }
            catch (Exception ex)
            {
                // The registry helpers below catch their own exceptions, so this catch is a last
                // fallback; anything reaching it still ends as null.
                _logger.LogError(ex, "Error getting module info for {Module}", moduleName);
                return null;
            }
        }

        /// <summary>
        /// Log detailed information to the patcher log
        /// </summary>
        private void LogDetailed(string message)
        {
            // Writes only to the patch logger, never to _logger, so the detailed trace appears in
            // one log only.
            _patchLogger.LogInfo(message);
        }

        /// <summary>
        /// Gets module info from JSON registry configuration
        /// </summary>
        private ModuleRegistryConfig? GetModuleRegistryConfig(string moduleName)
        {
            // The lookup uses the map's comparer; with the default ordinal comparer, "ModA" and
            // "moda" are different modules.
            if (_moduleConfigurations.TryGetValue(moduleName, out var config))
            {
                return config;
            }

            _logger.LogWarning("No registry configuration found for module {Module}", moduleName);
            return null;
        }

        /// <summary>
        /// Gets module info from registry configuration
        /// </summary>
        private ModuleInfo? GetModuleInfoFromRegistryConfig(string moduleName, ModuleRegistryConfig registryConfig)
        {
            try
            {
                // Try 64-bit registry path first (standard)
                var moduleInfo = TryGetModuleInfoFromRegistryPath(moduleName, registryConfig, false);
                // A null from the first attempt covers every failure there: missing key, missing
                // value, missing directory, unparsable version or an exception. Any of these moves
                // on to the 32-bit strings.
                if (moduleInfo != null)
                {
                    return moduleInfo;
                }
                
                // If not found, try the 32-bit registry path
                moduleInfo = TryGetModuleInfoFromRegistryPath(moduleName, registryConfig, true);
                if (moduleInfo != null)
                {
                    return moduleInfo;
                }
                
                // Both attempts failed; GetModuleInfo logs the not-found warning, so nothing more
                // is logged here.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading module {Module} from registry config", moduleName);
                return null;
            }
        }

        /// <summary>
        /// Tries to get module info from a registry path
        /// </summary>
        private ModuleInfo? TryGetModuleInfoFromRegistryPath(string moduleName, ModuleRegistryConfig registryConfig, bool use32Bit)
        {
            try
            {
                // Both attempts open keys under Registry.LocalMachine in the same way. use32Bit
                // only chooses which configured path and value-name strings are read, through the
                // GetEffective...32 helpers. That choice applies alike to install path, version
                // and every custom property.
                var installPathConfig = registryConfig.InstallPath;
                var versionConfig = registryConfig.Version;

                // Get effective registry paths (use auto-generated 32-bit path if applicable)
                string installPathRegistry = use32Bit ? installPathConfig.GetEffectiveRegistryPath32() : installPathConfig.RegistryPath;
                string installPathKey = use32Bit ? installPathConfig.GetEffectiveKeyName32() : installPathConfig.KeyName;
                string versionRegistry = use32Bit ? versionConfig.GetEffectiveRegistryPath32() : versionConfig.RegistryPath;
                string versionKey = use32Bit ? versionConfig.GetEffectiveKeyName32() : versionConfig.KeyName;

                // Log details about what we're checking
                LogDetailed($"\n--- Checking Module: {moduleName} (32-bit mode: {use32Bit}) ---");
                LogDetailed($"Install Path Registry: {installPathRegistry}");
                LogDetailed($"Install Path Key: {installPathKey}");
                LogDetailed($"Version Registry: {versionRegistry}");
                LogDetailed($"Version Key: {versionKey}");

                _logger.LogDebug("Trying to read module {Module} from registry path: {Path} (32-bit: {Is32Bit})", moduleName, installPathRegistry, use32Bit);

                // Read install path
                var installPath = GetRegistryValue(installPathRegistry, installPathKey);
                // The install path is read first, and an empty or missing value stops before the
                // version is read. The trace for a module that is not installed therefore shows a
                // single value lookup.
                if (string.IsNullOrEmpty(installPath))
                {
                    LogDetailed($"  Install path NOT FOUND");
                    LogDetailed($"     Registry key checked: HKLM\\{installPathRegistry}");
                    LogDetailed($"     Value name: {installPathKey}");
                    _logger.LogDebug("Install path not found in registry for module {Module}", moduleName);
                    return null; // Module not installed
                }
                
                LogDetailed($"  Install path found: {installPath}");

                // Read installed version
                var versionString = GetRegistryValue(versionRegistry, versionKey);
                // An empty string counts as missing here too, because GetRegistryValue returns ""
                // for a string value that is set but empty.
                if (string.IsNullOrEmpty(versionString))
                {
                    LogDetailed($"  Version NOT FOUND");
                    LogDetailed($"     Registry key checked: HKLM\\{versionRegistry}");
                    LogDetailed($"     Value name: {versionKey}");
                    _logger.LogDebug("Version not found in registry for module {Module}", moduleName);
                    return null; // Version not found
                }
                
                LogDetailed($"  Version found: {versionString}");

                // Verify installation path exists
                if (!Directory.Exists(installPath))
                {
                    // A registry entry whose directory no longer exists is treated as not
                    // installed, so the 32-bit strings are tried next.
                    LogDetailed($"  WARNING: Install directory does not exist: {installPath}");
                    _logger.LogWarning("Install directory does not exist: {Path}", installPath);
                    return null;
                }
                
                // ParseVersion in the object below throws on a value such as "2.x". The catch at
                // the end of this method then returns null, so an unparsable version makes the
                // module count as not found in this view.
                LogDetailed($"  Install directory exists");

                // Create module info
                var moduleInfo = new ModuleInfo
                {
                    Name = moduleName,
                    InstallPath = installPath,
                    InstalledVersion = ParseVersion(versionString),
                    InstalledVersionString = versionString,
                    IsInstalled = true,
                    RegistryPath = installPathRegistry,
                    ServiceNames = registryConfig.ServiceNames
                };

                // Add any custom properties from the configuration
                foreach (var (key, customConfig) in registryConfig.CustomProperties)
                {
                    // A custom value that is missing or empty is left out of Properties rather
                    // than stored as an empty string. Readers should check for the key before
                    // using it.
                    var customPath = use32Bit ? customConfig.GetEffectiveRegistryPath32() : customConfig.RegistryPath;
                    var customKey = use32Bit ? customConfig.GetEffectiveKeyName32() : customConfig.KeyName;
                    var customValue = GetRegistryValue(customPath, customKey);
                    if (!string.IsNullOrEmpty(customValue))
                    {
                        moduleInfo.Properties[key] = customValue;
                    }
                }

                LogDetailed($"  MODULE DETECTED SUCCESSFULLY");
                LogDetailed($"     Name: {moduleName}");
                LogDetailed($"     Version: {versionString}");
                LogDetailed($"     Path: {installPath}");
                // ServiceNames?.Count > 0 is false for both a null and an empty list, so both
                // print N/A.
                LogDetailed($"     Service(s): {(registryConfig.ServiceNames?.Count > 0 ? string.Join(", ", registryConfig.ServiceNames) : "N/A")}");

                _logger.LogInformation("Found module {Module} version {Version} at {Path} (32-bit: {Is32Bit})", 
                    moduleName, versionString, installPath, use32Bit);

                return moduleInfo;
            }
            catch (Exception ex)
            {
                // Errors are caught per attempt, so an exception in the 64-bit attempt still lets
                // the 32-bit attempt run.
                _logger.LogError(ex, "Error reading module {Module} from registry (32-bit: {Is32Bit})", moduleName, use32Bit);
                return null;
            }
        }

        /// <summary>
        /// Gets a registry value from a specific path
        /// </summary>
        private string? GetRegistryValue(string registryPath, string keyName)
        {
            try
            {
                // registryPath is relative to HKEY_LOCAL_MACHINE, for example SOFTWARE\Vendor\App;
                // no other hive is ever read.
                LogDetailed($"    Opening registry key: HKLM\\{registryPath}");
                
                // The using declaration disposes the key when the method returns, on every return
                // path including the diagnostic branches below.
                using var key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key == null)
                {
                    LogDetailed($"      Registry key does not exist");
                    
                    // Let's also log what sibling keys exist under parent
                    var parentPath = Path.GetDirectoryName(registryPath)?.Replace(Path.DirectorySeparatorChar, '\\');
                    // On Windows, Path.GetDirectoryName treats the backslash as a separator, so
                    // SOFTWARE\A\B gives SOFTWARE\A. A single-segment path gives an empty string,
                    // and the parent listing is skipped.
                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        try
                        {
                            // The parent listing is diagnostic only; the empty catch below keeps a
                            // failure here from changing the null result.
                            using var parentKey = Registry.LocalMachine.OpenSubKey(parentPath);
                            if (parentKey != null)
                            {
                                var subKeys = parentKey.GetSubKeyNames();
                                LogDetailed($"      Available subkeys in parent ({parentPath}):");
                                // Only the first ten names are printed. With 25 subkeys, ten names
                                // are listed and the line after reads "... and 15 more".
                                foreach (var subKey in subKeys.Take(10)) // Limit to first 10
                                {
                                    LogDetailed($"        - {subKey}");
                                }
                                if (subKeys.Length > 10)
                                {
                                    LogDetailed($"        ... and {subKeys.Length - 10} more");
                                }
                            }
                        }
                        catch { }
                    }
                    
                    return null;
                }

                // ToString turns non-string kinds into text; a DWORD holding 5 comes back as "5".
                // A missing value name gives null.
                var value = key.GetValue(keyName)?.ToString();
                if (value == null)
                {
                    LogDetailed($"      Value '{keyName}' not found in key");
                    
                    // Log available values in this key
                    var valueNames = key.GetValueNames();
                    // Even after listing the available names, the method still returns the null
                    // value, so callers see it as missing.
                    if (valueNames.Length > 0)
                    {
                        LogDetailed($"      Available values in this key:");
                        foreach (var valueName in valueNames.Take(10)) // Limit to first 10
                        {
                            // Each value is previewed as at most its first 50 characters. Math.Min
                            // keeps Substring in range for shorter values, and a null value prints
                            // "(null)".
                            LogDetailed($"        - {valueName}: {key.GetValue(valueName)?.ToString()?.Substring(0, Math.Min(50, key.GetValue(valueName)?.ToString()?.Length ?? 0)) ?? "(null)"}");
                        }
                    }
                }
                else
                {
                    LogDetailed($"      Value '{keyName}' = '{value}'");
                }

                return value;
            }
            catch (Exception ex)
            {
                // Exceptions, for example access denied on the key, are logged and become null.
                // Callers treat that the same as a missing value.
                LogDetailed($"      ERROR reading registry: {ex.Message}");
                _logger.LogDebug(ex, "Error reading registry value {KeyName} from path {Path}", keyName, registryPath);
                return null;
            }
        }

        /// <summary>
        /// Checks if a module is installed
        /// </summary>
        public bool IsModuleInstalled(string moduleName)
        {
            // Each of these helpers runs a full GetModuleInfo, so the registry reads and trace
            // logging repeat on every call. A single GetModuleInfo call returns all three fields
            // at once.
            var moduleInfo = GetModuleInfo(moduleName);
            // IsInstalled is set to true on every ModuleInfo built in this class, so this is true
            // exactly when GetModuleInfo returns non-null.
            return moduleInfo?.IsInstalled ?? false;
        }

        /// <summary>
        /// Gets the installed version of a module
        /// </summary>
        public Version? GetInstalledVersion(string moduleName)
        {
            var moduleInfo = GetModuleInfo(moduleName);
            return moduleInfo?.InstalledVersion;
        }

        /// <summary>
        /// Gets the installation path of a module
        /// </summary>
        public string? GetInstallPath(string moduleName)
        {
            var moduleInfo = GetModuleInfo(moduleName);
            return moduleInfo?.InstallPath;
        }

        /// <summary>
        /// Detects all installed Velriro Forensic Tools modules
        /// </summary>
        public List<ModuleInfo> DetectAllModules()
        {
            LogDetailed("\n========================================");
            LogDetailed("STARTING MODULE DETECTION");
            LogDetailed("========================================");
            _logger.LogInformation("Detecting all installed Velriro Forensic Tools modules");

            var modules = new List<ModuleInfo>();

            // Only scan registry-based modules (driven by configuration)
            if (_moduleConfigurations.Keys.Count == 0)
            {
                // With no configuration there is nothing to look up, so only the informational
                // scan runs and an empty list comes back.
                LogDetailed($"\nWARNING: No module configurations loaded from patch-config.json");
                LogDetailed($"   Please ensure patch-config.json is present and properly configured");
                _logger.LogWarning("No module configurations loaded. Cannot detect modules without configuration.");
                
                // Still show available Velriro/BriteRa products for informational purposes
                LogDetailed($"\n--- Showing available Velriro/BriteRa products in registry (informational only) ---");
                ScanUninstallRegistry();
                
                return modules; // Return empty list
            }

            // Keys is a live view of the map, and modules are checked in the map's enumeration
            // order.
            var moduleNamesToScan = _moduleConfigurations.Keys;
            LogDetailed($"\nModules to scan (from patch-config.json): {string.Join(", ", moduleNamesToScan)}");
            LogDetailed($"Total modules configured: {moduleNamesToScan.Count}");

            // Scan Windows Uninstall registry to help find module registry GUIDs
            LogDetailed($"\n--- Available Velriro/BriteRa products in registry (informational) ---");
            // The scan only logs what it finds; its results are never matched against the
            // configured modules.
            ScanUninstallRegistry();

            LogDetailed($"\n--- Checking configured modules from patch-config.json ---");
            foreach (var moduleName in moduleNamesToScan)
            {
                // Modules not found are dropped without a message here, because GetModuleInfo has
                // already logged why each was missed.
                var moduleInfo = GetModuleInfo(moduleName);
                if (moduleInfo != null)
                {
                    modules.Add(moduleInfo);
                }
            }

            LogDetailed($"\n========================================");
            LogDetailed($"DETECTION COMPLETE: Found {modules.Count} modules");
            LogDetailed($"========================================");
            
            if (modules.Count == 0)
            {
                LogDetailed($"\nNO MODULES FOUND - Please check:");
                LogDetailed($"  1. Are Velriro Forensic Tools installed?");
                LogDetailed($"  2. Are the registry GUIDs in patch-config.json correct?");
                LogDetailed($"  3. Try running as administrator");
                // The zero-result warning goes to the patch logger, while the final count below
                // goes to _logger.
                _patchLogger.LogWarning("No modules found during detection. Check installation and registry configuration.");
            }

            _logger.LogInformation("Found {Count} installed modules", modules.Count);
            return modules;
        }

        /// <summary>
        /// Updates the registry configurations for modules
        /// </summary>
        public void UpdateModuleConfigurations(Dictionary<string, ModuleRegistryConfig> configurations)
        {
            ArgumentNullException.ThrowIfNull(configurations);

            // Clear followed by the copy replaces the whole set, so a module absent from
            // configurations can no longer be detected or have its version written. If the
            // constructor was given a map, this changes that same instance.
            _moduleConfigurations.Clear();
            foreach (var (key, value) in configurations)
            {
                _moduleConfigurations[key] = value;
            }

            _logger.LogInformation("Updated registry configurations for {Count} modules", configurations.Count);
        }

        /// <summary>
        /// Validates if a module version is compatible with the patch
        /// </summary>
        public bool ValidateModuleCompatibility(ModuleInfo moduleInfo, string requiredMinVersion, string? requiredMaxVersion = null)
        {
            ArgumentNullException.ThrowIfNull(moduleInfo);
            ArgumentNullException.ThrowIfNull(requiredMinVersion);

            // IsCompatible and CompatibilityMessage are written on the passed object in every
            // outcome, including the error path, so the object reflects only the latest check.
            try
            {
                // The comparison uses System.Version ordering, where unset components rank below
                // zero. An installed 2.1.11.15416 passes a minimum of "2.1" because 11 is above
                // the unset build. An installed "2.1" fails a minimum of "2.1.0".
                var minVersion = ParseVersion(requiredMinVersion);
                if (moduleInfo.InstalledVersion < minVersion)
                {
                    moduleInfo.IsCompatible = false;
                    moduleInfo.CompatibilityMessage = $"Version {moduleInfo.InstalledVersion} is below minimum required version {minVersion}";
                    return false;
                }

                // A null or empty maximum means no upper bound. The maximum is inclusive: an
                // installed 3.0 with a maximum of "3.0" is not greater, so it passes.
                if (!string.IsNullOrEmpty(requiredMaxVersion))
                {
                    var maxVersion = ParseVersion(requiredMaxVersion);
                    if (moduleInfo.InstalledVersion > maxVersion)
                    {
                        moduleInfo.IsCompatible = false;
                        moduleInfo.CompatibilityMessage = $"Version {moduleInfo.InstalledVersion} exceeds maximum supported version {maxVersion}";
                        return false;
                    }
                }

                moduleInfo.IsCompatible = true;
                moduleInfo.CompatibilityMessage = "Module is compatible with this patch";
                return true;
            }
            catch (Exception ex)
            {
                // A ParseVersion failure on either bound lands here and marks the module
                // incompatible rather than throwing.
                _logger.LogError(ex, "Error validating module compatibility for {Module}", moduleInfo.Name);
                moduleInfo.IsCompatible = false;
                moduleInfo.CompatibilityMessage = "Error validating compatibility";
                return false;
            }
        }

        /// <summary>
        /// Updates the version in the Windows registry for a module after successful patching
        /// </summary>
        public bool UpdateModuleVersionInRegistry(string moduleName, string newVersion)
        {
            ArgumentNullException.ThrowIfNull(moduleName);
            ArgumentNullException.ThrowIfNull(newVersion);

            _logger.LogInformation("Updating registry version for module {Module} to {Version}", moduleName, newVersion);
            _patchLogger.LogInfo("Updating registry version for module {0} to {1}", moduleName, newVersion);

            try
            {
                // Writes use the same map as detection, so a module dropped by
                // UpdateModuleConfigurations cannot have its version written either.
                var registryConfig = GetModuleRegistryConfig(moduleName);
                if (registryConfig == null)
                {
                    _logger.LogWarning("No registry configuration found for module {Module} - cannot update version", moduleName);
                    _patchLogger.LogWarning("No registry configuration found for module {0} - cannot update version", moduleName);
                    return false;
                }

                var versionConfig = registryConfig.Version;
                if (versionConfig == null)
                {
                    _logger.LogWarning("No version registry configuration found for module {Module}", moduleName);
                    _patchLogger.LogWarning("No version registry configuration found for module {0}", moduleName);
                    return false;
                }

                // The 64-bit view path is written first and the 32-bit path when that key is
                // missing, as detection reads them.
                var success = TryUpdateVersionInRegistry(versionConfig.RegistryPath, versionConfig.KeyName, newVersion) ||
                    TryUpdateVersionInRegistry(versionConfig.GetEffectiveRegistryPath32(), versionConfig.GetEffectiveKeyName32(), newVersion);
                // The 32-bit attempt runs only when the 64-bit attempt returns false, and that
                // includes a failed read-back after the value was already written. False here
                // means both attempts failed.
                if (success)
                {
                    _logger.LogInformation("Successfully updated version in registry for module {Module}", moduleName);
                    _patchLogger.LogInfo("Successfully updated version in registry: HKLM\\{0}\\{1} = {2}", 
                        versionConfig.RegistryPath, versionConfig.KeyName, newVersion);
                    return true;
                }
                else
                {
                    _logger.LogWarning("Failed to update version in registry for module {Module} - registry key not found or not writable", moduleName);
                    _patchLogger.LogWarning("Failed to update version in registry for module {0} - registry key not found or not writable", moduleName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating registry version for module {Module}", moduleName);
                _patchLogger.LogError(ex, "Error updating registry version for module " + moduleName);
                return false;
            }
        }

        /// <summary>
        /// Updates the suite Display Version in the Uninstall registry after a complete patch
        /// </summary>
        public bool UpdateSuiteVersionInRegistry(RegistryPathConfig suiteRegistryConfig, string newVersion)
        {
            ArgumentNullException.ThrowIfNull(suiteRegistryConfig);
            ArgumentNullException.ThrowIfNull(newVersion);

            _logger.LogInformation("Updating Tool Suite version in registry to {Version}", newVersion);
            _patchLogger.LogInfo("Updating Tool Suite version in registry to {0}", newVersion);

            try
            {
                // The suite value is written only at the given path. Unlike module versions there
                // is no 32-bit fallback and no version comparison, so a lower version replaces a
                // higher one.
                var success = TryUpdateVersionInRegistry(suiteRegistryConfig.RegistryPath, suiteRegistryConfig.KeyName, newVersion);
                if (success)
                {
                    _logger.LogInformation("Successfully updated Tool Suite version in registry");
                    _patchLogger.LogInfo("Successfully updated Tool Suite version in registry: HKLM\\{0}\\{1} = {2}", 
                        suiteRegistryConfig.RegistryPath, suiteRegistryConfig.KeyName, newVersion);
                    return true;
                }
                else
                {
                    _logger.LogWarning("Failed to update Tool Suite version in registry - registry key not found or not writable");
                    _patchLogger.LogWarning("Failed to update Tool Suite version in registry - registry key not found or not writable");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Tool Suite version in registry");
                _patchLogger.LogError(ex, "Error updating Tool Suite version in registry");
                return false;
            }
        }

        /// <summary>
        /// Updates the OutsideX64 DisplayVersion in the Windows Control Panel Uninstall registry.
        /// This is NOT the BuildVersion registry - it's the Control Panel > Programs and Features display version.
        /// Only updates if the current version is lower than the target version (to avoid unnecessary updates).
        /// </summary>
        public bool UpdateOutsideX64DisplayVersion(string newVersion)
        {
            ArgumentNullException.ThrowIfNull(newVersion);

            // OutsideX64 Uninstall GUID: {54563689-55C2-4FD6-B0F5-2409047D6D91}
            const string outsideX64UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{54563689-55C2-4FD6-B0F5-2409047D6D91}";
            const string displayVersionKey = "DisplayVersion";

            // First, check the current version in the registry
            string? currentVersion = null;
            // A failed read leaves currentVersion null. Later that counts as having no current
            // version and lets the write go ahead.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(outsideX64UninstallPath);
                currentVersion = key?.GetValue(displayVersionKey)?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not read current OutsideX64 version from registry");
            }

            // Parse versions for comparison
            Version? currentParsedVersion = null;
            Version? targetParsedVersion = null;
            
            try
            {
                // The target is parsed before anything is written, so an unparsable target such as
                // "abc" returns false and leaves the registry unchanged.
                targetParsedVersion = ParseVersion(newVersion);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not parse target version {Version}", newVersion);
                _patchLogger.LogWarning("Could not parse target OutsideX64 version '{0}' - skipping update", newVersion);
                return false;
            }

            if (!string.IsNullOrEmpty(currentVersion))
            {
                try
                {
                    // If the current value is present but cannot be parsed, currentParsedVersion
                    // stays null and the skip check below cannot apply.
                    currentParsedVersion = ParseVersion(currentVersion);
                }
                catch
                {
                    _logger.LogDebug("Could not parse current OutsideX64 version '{Version}' - will proceed with update", currentVersion);
                }
            }

            // Only update if current version is lower than target version
            // Skip if current version is already equal or higher
            if (currentParsedVersion != null && currentParsedVersion >= targetParsedVersion)
            {
                // With current "4.2.1" and target "4.2.0", 4.2.1 >= 4.2.0, so nothing is written
                // and true is returned. With current "4.2" and target "4.2.0", the unset build
                // ranks below 0, so 4.2 is lower and is rewritten.
                _logger.LogInformation("OutsideX64 DisplayVersion update skipped - current version {CurrentVersion} is already >= target version {TargetVersion}", 
                    currentVersion, newVersion);
                _patchLogger.LogInfo("OutsideX64 DisplayVersion update skipped - current version ({0}) is already equal to or higher than target version ({1})", 
                    currentVersion, newVersion);
                return true; // Return true since no update was needed (not an error)
            }

            // Version is lower than target (or couldn't be parsed), proceed with update
            _logger.LogInformation("Updating OutsideX64 DisplayVersion in registry from {CurrentVersion} to {NewVersion}", 
                currentVersion ?? "(not found)", newVersion);
            _patchLogger.LogInfo("Updating OutsideX64 DisplayVersion in Control Panel registry from {0} to {1}", 
                currentVersion ?? "(not found)", newVersion);

            try
            {
                // Uses the same writer as the module and suite updates, with one fixed path and no
                // 32-bit fallback.
                var success = TryUpdateVersionInRegistry(outsideX64UninstallPath, displayVersionKey, newVersion);
                if (success)
                {
                    _logger.LogInformation("Successfully updated OutsideX64 DisplayVersion in registry");
                    _patchLogger.LogInfo("Successfully updated OutsideX64 DisplayVersion: HKLM\\{0}\\{1} = {2} (was {3})", 
                        outsideX64UninstallPath, displayVersionKey, newVersion, currentVersion ?? "(not found)");
                    return true;
                }
                else
                {
                    _logger.LogWarning("Failed to update OutsideX64 DisplayVersion in registry - registry key not found or not writable");
                    _patchLogger.LogWarning("Failed to update OutsideX64 DisplayVersion in registry - registry key not found or not writable");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // TryUpdateVersionInRegistry catches exceptions itself and returns false, so most
                // write failures arrive through the false branch above rather than here.
                _logger.LogWarning(ex, "Error updating OutsideX64 DisplayVersion in registry (non-fatal)");
                _patchLogger.LogWarning("Error updating OutsideX64 DisplayVersion in registry: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Common method to update a version value in the Windows registry
        /// </summary>
        private bool TryUpdateVersionInRegistry(string registryPath, string keyName, string newVersion)
        {
            try
            {
                _patchLogger.LogInfo("  Attempting to update version in: HKLM\\{0}", registryPath);
                
                // The key is never created. A missing key gives null and false, which lets
                // UpdateModuleVersionInRegistry move on to its 32-bit path.
                using var key = Registry.LocalMachine.OpenSubKey(registryPath, writable: true);
                if (key == null)
                {
                    _patchLogger.LogDebug("    Registry key does not exist or is not writable: HKLM\\{0}", registryPath);
                    return false;
                }

                // Set the version value
                key.SetValue(keyName, newVersion, RegistryValueKind.String);
                
                // Verify the update
                var updatedVersion = key.GetValue(keyName)?.ToString();
                // The read-back is an ordinal string comparison. When it fails, the value written
                // by SetValue stays in place and false is returned.
                if (updatedVersion == newVersion)
                {
                    _patchLogger.LogInfo("    Version updated and verified: {0} = {1}", keyName, newVersion);
                    return true;
                }
                else
                {
                    _patchLogger.LogWarning("    Version update verification failed. Expected: {0}, Got: {1}", newVersion, updatedVersion);
                    return false;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial is logged as a warning on both loggers. Other exceptions are
                // logged only at debug level, so they appear only when debug output is enabled.
                _patchLogger.LogWarning("    Access denied updating registry (requires administrator): {0}", ex.Message);
                _logger.LogWarning("Access denied updating registry path {Path}: {Error}", registryPath, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _patchLogger.LogDebug("    Error updating registry: {0}", ex.Message);
                _logger.LogDebug(ex, "Error updating registry path {Path}", registryPath);
                return false;
            }
        }

        /// <summary>
        /// Parses a version string into a Version object
        /// </summary>
        private static Version ParseVersion(string versionString)
        {
            // Clean up version string
            versionString = versionString.Trim();
            
            // Handle version strings like "v2.1.11.15416" or "2.1.11.15416"
            if (versionString.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                // Only one leading "v" or "V" is removed, so "v2.1" becomes "2.1".
                versionString = versionString.Substring(1);
            }

            // Drop anything after the first space
            var spaceIndex = versionString.IndexOf(' ');
            // Trim has already removed leading spaces, so a space here splits off a suffix:
            // "2.1.11 (build 7)" becomes "2.1.11".
            if (spaceIndex > 0)
            {
                versionString = versionString.Substring(0, spaceIndex);
            }
            
            // Handle cases where the minor number might be missing
            var parts = versionString.Split('.');
            // System.Version needs at least a major and a minor part, so "7" becomes "7.0". More
            // than four parts or non-numeric parts still make new Version throw, and each caller
            // of this method catches that.
            while (parts.Length < 2)
            {
                versionString += ".0";
                parts = versionString.Split('.');
            }

            return new Version(versionString);
        }

        /// <summary>
        /// Scans Windows Uninstall registry to find Velriro/BriteRa products and their GUIDs
        /// </summary>
        private void ScanUninstallRegistry()
        {
            try
            {
                // Both the native and the WOW6432Node uninstall roots are read by literal path,
                // unlike module detection, which uses configured strings.
                var uninstallPaths = new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };

                foreach (var uninstallPath in uninstallPaths)
                {
                    LogDetailed($"\nScanning: HKLM\\{uninstallPath}");
                    using var uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallPath);
                    // A missing root is skipped, so on a system without WOW6432Node only the first
                    // root is listed.
                    if (uninstallKey == null)
                        continue;

                    var subKeyNames = uninstallKey.GetSubKeyNames();
                    LogDetailed($"  Total subkeys: {subKeyNames.Length}");

                    foreach (var subKeyName in subKeyNames)
                    {
                        try
                        {
                            using var subKey = uninstallKey.OpenSubKey(subKeyName);
                            if (subKey == null)
                                continue;

                            // Check if this is an Velriro/BriteRa product
                            var displayName = subKey.GetValue("DisplayName")?.ToString();
                            var publisher = subKey.GetValue("Publisher")?.ToString();

                            // Entries without a DisplayName are skipped before the publisher is
                            // checked, so a matching publisher alone never lists them.
                            if (string.IsNullOrEmpty(displayName))
                                continue;

                            // Check for Velriro, BriteRa, or FTK product names
                            bool isVelriroProduct = displayName.Contains("FTK", StringComparison.OrdinalIgnoreCase) ||
                                                     displayName.Contains("Velriro", StringComparison.OrdinalIgnoreCase) ||
                                                     displayName.Contains("BriteRa", StringComparison.OrdinalIgnoreCase) ||
                                                     displayName.Contains("Forensic", StringComparison.OrdinalIgnoreCase) ||
                                                     (publisher != null && (publisher.Contains("Velriro", StringComparison.OrdinalIgnoreCase) || 
                                                                            publisher.Contains("BriteRa", StringComparison.OrdinalIgnoreCase)));

                            // Matching is a case-insensitive substring test on the display name or
                            // the publisher. A product whose display name merely contains one of
                            // the listed words is listed as well.
                            if (isVelriroProduct)
                            {
                                var version = subKey.GetValue("DisplayVersion")?.ToString();
                                var installLocation = subKey.GetValue("InstallLocation")?.ToString();

                                LogDetailed($"\n  FOUND PRODUCT:");
                                LogDetailed($"     GUID: {subKeyName}");
                                LogDetailed($"     Name: {displayName}");
                                LogDetailed($"     Publisher: {publisher ?? "N/A"}");
                                LogDetailed($"     Version: {version ?? "N/A"}");
                                LogDetailed($"     Install Path: {installLocation ?? "N/A"}");
                                LogDetailed($"     Registry Path: {uninstallPath}\\{subKeyName}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one subkey is logged, and the loop moves on to the next
                            // subkey.
                            LogDetailed($"  Error reading key {subKeyName}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The scan is informational, so even a failure opening a root only adds a trace
                // line and detection continues.
                LogDetailed($"\nError scanning uninstall registry: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Disposes each tracked key, ignoring errors, then clears the list so a second Dispose
            // call does nothing.
            foreach (var key in _openKeys)
            {
                try { key?.Dispose(); } catch { }
            }
            _openKeys.Clear();
        }
    }
}
