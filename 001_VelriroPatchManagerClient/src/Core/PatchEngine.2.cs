/*
 * Validates a patch's target modules against configuration and installed state, collects the files
 * and directories a backup must cover, and applies each module's file and directory operations to
 * its install folder. ValidateModulesAsync yields the module list that the collection methods and
 * ApplyModulePatchAsync then work on, and each of these looks up its module's manifest entry by
 * name. ApplyModulePatchAsync runs ApplyFileOperationsAsync, which calls the per-operation methods
 * in a fixed order: deletes, then modifies, then adds. Every manifest path is normalized to
 * backslashes and resolved through CombineWithinBase, which rejects any path that lands outside
 * the module's install folder. Patch content comes from an in-memory dictionary keyed by
 * forward-slash paths of the form files/{module}/{relative path}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Serilog;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Services;
using Velriro.PatchManager.Shared.Security;
using Velriro.PatchManager.Shared.Exceptions;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Main engine for patching operations
/// </summary>
public sealed partial class PatchEngine : IDisposable
{
    /// <summary>
    /// Checks each manifest module in three steps and stops at that module's first failure: it must
    /// have an entry in config.TargetProducts.Modules, the registry must report it installed, and
    /// its installed version must pass the MinVersion/MaxVersion check. Failures are collected as
    /// messages and the loop moves on, so one bad module does not stop the rest. The result is
    /// valid when at least one module passes. For example, three manifest modules with one not
    /// installed returns true, a message saying 2 validated and 1 skipped, and the two ModuleInfo
    /// objects.
    /// </summary>
    private async Task<(bool IsValid, string Message, List<ModuleInfo> ValidatedModules)> ValidateModulesAsync(PatchConfiguration config, PatchManifest manifest)
    {
        _logger.LogInformation("Validating target modules");
        _patchLogger.LogInfo("Starting module validation for {0} modules", manifest.Modules.Count);
        
        // Update RegistryManager with module configurations
        var moduleConfigs = new Dictionary<string, ModuleRegistryConfig>();
        // All configured modules are copied here, not only those the manifest names. This runs
        // before the loop, so the registry manager already holds these settings when the checks
        // below query it.
        foreach (var (moduleKey, moduleConfig) in config.TargetProducts.Modules)
        {
            // Use the direct RegistryConfig - no module name mapping needed
            moduleConfigs[moduleKey] = moduleConfig.RegistryConfig;
        }
        
        _registryManager.UpdateModuleConfigurations(moduleConfigs);
        
        var validatedModules = new List<ModuleInfo>();
        var failedModules = new List<string>();

        foreach (var modulePatch in manifest.Modules)
        {
            var moduleName = modulePatch.Name;
            _patchLogger.LogInfo("Validating module: {0}", moduleName);
            
            // Check if module is configured in target products
            if (!config.TargetProducts.Modules.TryGetValue(moduleName, out var moduleConfig))
            {
                var error = $"Module {moduleName} not found in configuration";
                failedModules.Add(error);
                _patchLogger.LogValidation("Module Configuration", moduleName, false, error);
                continue;
            }

            // Check if module is installed
            var moduleInfo = _registryManager.GetModuleInfo(moduleName);
            // A null result is treated as not installed, and null is passed on to
            // LogModuleDetection.
            if (moduleInfo == null)
            {
                var error = $"Module {moduleName} is not installed";
                failedModules.Add(error);
                _patchLogger.LogModuleDetection(moduleName, null);
                _patchLogger.LogValidation("Module Installation", moduleName, false, error);
                continue;
            }
            
            // Check version compatibility
            if (!_registryManager.ValidateModuleCompatibility(moduleInfo, moduleConfig.MinVersion, moduleConfig.MaxVersion))
            {
                // The message joins the installed version with moduleInfo.CompatibilityMessage, so
                // the skip reason logged later names the actual version found.
                var error = $"Module {moduleName} version {moduleInfo.InstalledVersion} is not compatible. {moduleInfo.CompatibilityMessage}";
                failedModules.Add(error);
                _patchLogger.LogModuleDetection(moduleName, moduleInfo);
                _patchLogger.LogValidation("Module Compatibility", moduleName, false, error);
                continue;
            }

            // Set service names from configuration for restart functionality
            moduleInfo.ServiceNames = moduleConfig.EffectiveServiceNames;
            
            // Only modules that pass all three checks receive ServiceNames from configuration and
            // go into the result. A failed module's ModuleInfo is dropped.
            _patchLogger.LogModuleDetection(moduleName, moduleInfo);
            _patchLogger.LogValidation("Module Compatibility", moduleName, true, $"Version {moduleInfo.InstalledVersion} is compatible");
            
            validatedModules.Add(moduleInfo);
            _patchLogger.LogInfo("Module {0} validated successfully", moduleName);
        }

        _patchLogger.LogInfo("Module validation completed:");
        _patchLogger.LogInfo("  - Total modules in patch: {0}", manifest.Modules.Count);
        _patchLogger.LogInfo("  - Successfully validated: {0}", validatedModules.Count);
        _patchLogger.LogInfo("  - Failed validation: {0}", failedModules.Count);

        // Allow partial installation if at least one module is valid
        if (validatedModules.Count == 0)
        {
            // Zero passing modules is the only failing outcome. The returned list is a new empty
            // list rather than null, so callers can iterate it without a check.
            var errorMessage = "No modules passed validation. Cannot proceed with patch installation.";
            _patchLogger.LogError(new Exception(errorMessage), "Module validation");
            return (false, errorMessage, new List<ModuleInfo>());
        }

        // Reaching here means at least one module passed. When some failed, every skip reason is
        // logged, and the method still returns success with only the validated modules.
        if (failedModules.Count > 0)
        {
            _patchLogger.LogWarning("Some modules failed validation but proceeding with {0} valid modules", validatedModules.Count);
            foreach (var failed in failedModules)
            {
                _patchLogger.LogWarning("Skipped module: {0}", failed);
            }
            
            // For partial installations, we still proceed but log the warnings
            if (validatedModules.Count > 0)
            {
                var partialMessage = $"Proceeding with patch installation for {validatedModules.Count} validated modules. {failedModules.Count} modules were skipped.";
                _patchLogger.LogInfo(partialMessage);
                return (true, partialMessage, validatedModules);
            }
            else
            {
                var errorMessage = "Module validation failed:\n" + string.Join("\n", failedModules);
                _patchLogger.LogError(new Exception(errorMessage), "All modules failed validation");
                return (false, errorMessage, new List<ModuleInfo>());
            }
        }

        // With no failures, every manifest module passed, so validatedModules.Count equals
        // manifest.Modules.Count.
        _patchLogger.LogInfo("All {0} modules validated successfully", validatedModules.Count);
        return (true, "All modules are compatible", validatedModules);
    }

    /// <summary>
    /// Builds one BackupFileInfo per file operation, tagged with module, operation type, absolute
    /// target path and normalized manifest path. Added files are listed whether or not they already
    /// exist, and their size is logged from the manifest. Modified and deleted files are listed
    /// only if they exist on disk, and their size is logged from the actual file length.
    /// </summary>
    private async Task<List<BackupFileInfo>> CollectFilesToBackupAsync(List<ModuleInfo> modules, PatchManifest manifest, Dictionary<string, byte[]> patchFiles)
    {
        var filesToBackup = new List<BackupFileInfo>();

        _patchLogger.LogInfo("Collecting files for backup");
        
        foreach (var module in modules)
        {
            // First throws InvalidOperationException if no manifest module carries this name; with
            // duplicate names the first match is used.
            var moduleManifest = manifest.Modules.First(m => m.Name == module.Name);
            
            // Collect files that will be added, modified, or deleted
            if (moduleManifest.Operations.AddFiles != null)
            {
                foreach (var addedFile in moduleManifest.Operations.AddFiles)
                {
                    // Turns a doubled backslash into one and forward slashes into backslashes,
                    // e.g. bin/plugins/a.dll becomes bin\plugins\a.dll. CombineWithinBase then
                    // throws if the result escapes InstallPath, and that aborts the whole
                    // collection.
                    var normalizedAddedPath = addedFile.Path.Replace("\\\\", "\\").Replace("/", "\\");
                    var targetPath = CombineWithinBase(module.InstallPath, normalizedAddedPath);
                    // For added files, record the target path in manifest format
                    filesToBackup.Add(new BackupFileInfo 
                    { 
                        TargetPath = targetPath, 
                        ManifestPath = normalizedAddedPath, 
                        Module = module.Name,
                        OperationType = BackupOperationType.Added
                    });
                    
                    _patchLogger.LogBackupOperation(BackupOperationType.Added, 
                        targetPath, normalizedAddedPath, addedFile.Size);
                }
            }

            if (moduleManifest.Operations.ModifyFiles != null)
            {
                foreach (var modifiedFile in moduleManifest.Operations.ModifyFiles)
                {
                    var normalizedModifiedPath = modifiedFile.Path.Replace("\\\\", "\\").Replace("/", "\\");
                    var targetPath = CombineWithinBase(module.InstallPath, normalizedModifiedPath);
                    // Only backup if file already exists (for files that will be modified)
                    if (File.Exists(targetPath))
                    {
                        // Store both target path and manifest path for proper backup structure
                        filesToBackup.Add(new BackupFileInfo 
                        { 
                            TargetPath = targetPath, 
                            ManifestPath = normalizedModifiedPath, 
                            Module = module.Name,
                            OperationType = BackupOperationType.Modified
                        });
                        
                        // The logged size is the current on-disk length, not a value from the
                        // manifest.
                        var fileInfo = new FileInfo(targetPath);
                        _patchLogger.LogBackupOperation(BackupOperationType.Modified, 
                            targetPath, normalizedModifiedPath, fileInfo.Length);
                    }
                }
            }

            if (moduleManifest.Operations.DeleteFiles != null)
            {
                foreach (var deletedFile in moduleManifest.Operations.DeleteFiles)
                {
                    var normalizedDeletedPath = deletedFile.Path.Replace("\\\\", "\\").Replace("/", "\\");
                    var targetPath = CombineWithinBase(module.InstallPath, normalizedDeletedPath);
                    // A delete of a file that is already gone produces no backup entry, in line
                    // with DeleteFileAsync, which returns without deleting when the file is
                    // missing.
                    if (File.Exists(targetPath))
                    {
                        // Store both target path and manifest path for proper backup structure
                        filesToBackup.Add(new BackupFileInfo 
                        { 
                            TargetPath = targetPath, 
                            ManifestPath = normalizedDeletedPath, 
                            Module = module.Name,
                            OperationType = BackupOperationType.Deleted
                        });
                        
                        var fileInfo = new FileInfo(targetPath);
                        _patchLogger.LogBackupOperation(BackupOperationType.Deleted, 
                            targetPath, normalizedDeletedPath, fileInfo.Length);
                    }
                }
            }
        }

        return filesToBackup;
    }

    /// <summary>
    /// Lists existing directories that modify or delete operations will touch, as (absolute path,
    /// normalized manifest path, module) tuples; add-directory operations are not listed. Each
    /// listed directory is measured through HashValidator.GetDirectoryMetadataAsync only for
    /// logging, and the sizes are not returned.
    /// </summary>
    private async Task<List<(string DirectoryPath, string RelativePath, string Module)>> CollectDirectoriesToBackupAsync(List<ModuleInfo> modules, PatchManifest manifest)
    {
        var directoriesToBackup = new List<(string DirectoryPath, string RelativePath, string Module)>();

        _patchLogger.LogInfo("Collecting directories for backup");
        
        foreach (var module in modules)
        {
            var moduleManifest = manifest.Modules.First(m => m.Name == module.Name);
            
            // Collect directories that will be modified or deleted
            if (moduleManifest.Operations.ModifyDirectories != null)
            {
                foreach (var modifiedDir in moduleManifest.Operations.ModifyDirectories)
                {
                    var normalizedPath = modifiedDir.Path.Replace("\\\\", "\\").Replace("/", "\\");
                    var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
                    if (Directory.Exists(targetPath))
                    {
                        directoriesToBackup.Add((targetPath, normalizedPath, module.Name));
                        
                        // Modified directories are measured with the operation's own Recursive
                        // flag.
                        var (totalSize, fileCount) = await Velriro.PatchManager.Shared.Security.HashValidator.GetDirectoryMetadataAsync(targetPath, modifiedDir.Recursive);
                        _patchLogger.LogBackupOperation(BackupOperationType.Directory, 
                            targetPath, normalizedPath, totalSize);
                        // Bytes become megabytes by dividing by 1024 × 1024, e.g. 5,242,880 bytes
                        // prints as 5.00 MB.
                        _patchLogger.LogInfo("Directory {0} contains {1} files, total size: {2:F2} MB (Module: {3})", 
                            normalizedPath, fileCount, totalSize / (1024.0 * 1024.0), module.Name);
                    }
                }
            }

            if (moduleManifest.Operations.DeleteDirectories != null)
            {
                foreach (var deletedDir in moduleManifest.Operations.DeleteDirectories)
                {
                    var normalizedPath = deletedDir.Path.Replace("\\\\", "\\").Replace("/", "\\");
                    var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
                    if (Directory.Exists(targetPath))
                    {
                        directoriesToBackup.Add((targetPath, normalizedPath, module.Name));
                        
                        // Deleted directories are always measured with recursion on, whatever
                        // flags the operation carries.
                        var (totalSize, fileCount) = await Velriro.PatchManager.Shared.Security.HashValidator.GetDirectoryMetadataAsync(targetPath, true);
                        _patchLogger.LogBackupOperation(BackupOperationType.Directory, 
                            targetPath, normalizedPath, totalSize);
                        _patchLogger.LogInfo("Directory {0} contains {1} files, total size: {2:F2} MB (Module: {3})", 
                            normalizedPath, fileCount, totalSize / (1024.0 * 1024.0), module.Name);
                    }
                }
            }
        }

        return directoriesToBackup;
    }

    /// <summary>
    /// Applies one module's manifest operations and reports the outcome as a ModulePatchResult
    /// instead of throwing. Any exception is caught, logged, and turned into IsSuccess false, with
    /// the message in StatusMessage and Errors. This includes OperationCanceledException from
    /// cancellation, a missing patch file and a hash mismatch. The counters keep the values reached
    /// before the failure, and operations that already ran are not undone here.
    /// </summary>
    private async Task<ModulePatchResult> ApplyModulePatchAsync(ModuleInfo module, PatchManifest manifest, 
        Dictionary<string, byte[]> patchFiles, IProgress<string>? progress, CancellationToken cancellationToken, 
        string productVersion)
    {
        var result = new ModulePatchResult { ModuleName = module.Name };
        var moduleApplied = false;

        try
        {
            _logger.LogInformation("Applying patch to module: {Module}", module.Name);
            _patchLogger.LogInfo("");
            // The placeholder text for a null Name or InstallPath is used only for logging and
            // progress; the manifest lookup below still uses the raw name.
            _patchLogger.LogInfo("PROCESSING MODULE: {0}", module.Name ?? "Unknown Module");
            _patchLogger.LogInfo("   Install Path: {0}", module.InstallPath ?? "N/A");
            progress?.Report($"{module.Name ?? "Unknown Module"}: Preparing to patch...");

            // This lookup runs inside the try, so a module missing from the manifest becomes a
            // failed result rather than an escaping exception.
            var moduleManifest = manifest.Modules.First(m => m.Name == module.Name);

            // Apply file operations
            _patchLogger.LogInfo("Applying file operations for module: {0}", module.Name);
            progress?.Report($"{module.Name}: Applying patch files...");
            await ApplyFileOperationsAsync(module, moduleManifest, patchFiles, result, cancellationToken);
            moduleApplied = true;
            progress?.Report($"{module.Name}: Patch files applied successfully");

            result.IsSuccess = true;
            result.StatusMessage = "Patch applied successfully";
            
            _patchLogger.LogInfo("Module {0} patched successfully - Files: Added {1}, Modified {2}, Deleted {3}; Directories: Added {4}, Modified {5}, Deleted {6}", 
                module.Name, result.FilesAdded, result.FilesModified, result.FilesDeleted,
                result.DirectoriesAdded, result.DirectoriesModified, result.DirectoriesDeleted);

            // Note when no product version is specified in the configuration
            if (result.IsSuccess && string.IsNullOrWhiteSpace(productVersion))
            {
                // An empty or whitespace productVersion is only logged and does not change the
                // result.
                _patchLogger.LogInfo("No productVersion specified for module {0} in configuration", module.Name);
            }

            progress?.Report($"{module.Name}: Module patch completed successfully");
            
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply patch to module: {Module}", module.Name);
            _patchLogger.LogError(ex, $"Failed to apply patch to module: {module.Name}");
            
            result.IsSuccess = false;
            result.StatusMessage = ex.Message;
            result.Errors.Add(ex.Message);
            
            return result;
        }
    }
    
    /// <summary>
    /// Runs all six operation kinds in a fixed order: file deletes, directory deletes, file
    /// modifies, directory modifies, file adds, directory adds. Because removal comes first, a path
    /// that the manifest both deletes and adds ends up holding the new content. Cancellation is
    /// checked before each single operation. The first exception stops everything after it and
    /// leaves earlier changes on disk. Each counter rises once per call that returns normally, so a
    /// delete of a missing file, or an add whose write was skipped, still counts.
    /// </summary>
    private async Task ApplyFileOperationsAsync(ModuleInfo module, ModulePatch moduleManifest, 
        Dictionary<string, byte[]> patchFiles, ModulePatchResult result, CancellationToken cancellationToken)
    {
        // Apply delete operations first
        if (moduleManifest.Operations.DeleteFiles != null)
        {
            foreach (var file in moduleManifest.Operations.DeleteFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DeleteFileAsync(module, file);
                result.FilesDeleted++;
            }
        }

        if (moduleManifest.Operations.DeleteDirectories != null)
        {
            foreach (var dir in moduleManifest.Operations.DeleteDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DeleteDirectoryAsync(module, dir);
                result.DirectoriesDeleted++;
            }
        }

        // Apply modify operations (which will replace existing files/directories)
        if (moduleManifest.Operations.ModifyFiles != null)
        {
            foreach (var file in moduleManifest.Operations.ModifyFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ModifyFileAsync(module, file, patchFiles);
                result.FilesModified++;
            }
        }

        if (moduleManifest.Operations.ModifyDirectories != null)
        {
            foreach (var dir in moduleManifest.Operations.ModifyDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ModifyDirectoryAsync(module, dir, patchFiles);
                result.DirectoriesModified++;
            }
        }

        // Finally apply add operations
        if (moduleManifest.Operations.AddFiles != null)
        {
            foreach (var file in moduleManifest.Operations.AddFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await AddFileAsync(module, file, patchFiles);
                result.FilesAdded++;
            }
        }

        if (moduleManifest.Operations.AddDirectories != null)
        {
            foreach (var dir in moduleManifest.Operations.AddDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await AddDirectoryAsync(module, dir, patchFiles);
                result.DirectoriesAdded++;
            }
        }
    }

    /// <summary>
    /// Looks up the content under the key files/{module}/{path with forward slashes}, e.g. module
    /// Core and manifest path lib\core.dll give files/Core/lib/core.dll. A missing entry throws
    /// FileNotFoundException before anything on disk changes. After writing, the file is hashed and
    /// compared to file.Hash with plain string equality, so the manifest must use the exact format
    /// and letter case that GenerateFileHashAsync produces. A mismatch throws
    /// HashValidationException and leaves the written file in place.
    /// </summary>
    private async Task AddFileAsync(ModuleInfo module, FileOperation file, Dictionary<string, byte[]> patchFiles)
    {
        // Normalize path for manifest (convert double backslashes to single backslashes)
        var normalizedPath = file.Path.Replace("\\\\", "\\").Replace("/", "\\");
        // Convert the normalized manifest path to forward slashes for patch file lookup
        var patchFilePath = $"files/{module.Name}/{normalizedPath.Replace('\\', '/')}";
        
        if (!patchFiles.TryGetValue(patchFilePath, out var fileData))
        {
            var error = $"Patch file not found: {patchFilePath}";
            _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, file.Path, file.Hash, false, error);
            throw new FileNotFoundException(error);
        }

        // Use Path.Combine for Windows file system and normalize relative path
        var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
        _patchLogger.LogDebug("Adding file: {0} (Size: {1} bytes)", targetPath, fileData.Length);
        _patchLogger.LogDebug("Install path: {0}, Manifest path: {1}", module.InstallPath, normalizedPath);
        
        // Ensure target directory exists
        var targetDir = Path.GetDirectoryName(targetPath);
        // Creates missing parent folders so that files in new subfolders can be written.
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
            _patchLogger.LogDebug("Created directory: {0}", targetDir);
        }

        // Write file with retry mechanism to handle file locks
        var fileWritten = await WriteFileWithRetryAsync(targetPath, fileData);
        
        // A false return from WriteFileWithRetryAsync skips the file without an exception and
        // without the hash check, so the caller treats the operation as done.
        if (!fileWritten)
        {
            _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, file.Path, file.Hash, false, "File skipped - locked by another process");
            return; // Skip this file but don't fail the entire operation
        }
        
        _patchLogger.LogDebug("File written successfully: {0}", targetPath);

        // Validate hash of written file
        var actualHash = await Velriro.PatchManager.Shared.Security.HashValidator.GenerateFileHashAsync(targetPath);
        if (actualHash != file.Hash)
        {
            var error = $"Expected: {file.Hash}, Actual: {actualHash}";
            _patchLogger.LogValidation("File Hash", targetPath, false, error);
            _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, file.Path, file.Hash, false, "Hash validation failed");
            throw new HashValidationException(targetPath, module.Name);
        }
        
        _patchLogger.LogValidation("File Hash", targetPath, true, $"Hash: {actualHash}");
        _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, file.Path, file.Hash, true);
        _logger.LogDebug("Added file: {Path}", targetPath);
    }

    /// <summary>
    /// Checks the current file against OriginalHash when one is given, then writes the new content
    /// through AddFileAsync, which repeats the lookup, the write and the final hash check. A
    /// missing target file only logs a warning and is then written as a new file. A mismatch on the
    /// original hash throws HashValidationException before anything is written, so the file keeps
    /// its old content.
    /// </summary>
    private async Task ModifyFileAsync(ModuleInfo module, ModifyFileOperation file, Dictionary<string, byte[]> patchFiles)
    {
        // Normalize path for manifest (handle double backslashes and forward slashes)
        var normalizedPath = file.Path.Replace("\\\\", "\\").Replace("/", "\\");
        // Use Path.Combine with normalized relative path
        var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
        
        _patchLogger.LogDebug("Modifying file: {0}", targetPath);
        _patchLogger.LogDebug("Install path: {0}, Manifest path: {1}", module.InstallPath, normalizedPath);
        
        // Check if target file exists (warning only, don't fail for missing files)
        if (!File.Exists(targetPath))
        {
            _patchLogger.LogWarning("File to modify does not exist: {0}, treating as new file", targetPath);
        }
        else
        {
            var fileInfo = new FileInfo(targetPath);
            _patchLogger.LogDebug("Original file size: {0} bytes, Modified: {1}", fileInfo.Length, fileInfo.LastWriteTimeUtc);
        }

        // Validate original file hash before modification
        if (!string.IsNullOrEmpty(file.OriginalHash))
        {
            var currentHash = await HashValidator.GenerateFileHashAsync(targetPath);
            if (currentHash != file.OriginalHash)
            {
                var error = $"Expected: {file.OriginalHash}, Actual: {currentHash}";
                _patchLogger.LogValidation("Original File Hash", targetPath, false, error);
                _patchLogger.LogFileOperation(FileOperationType.Modify, module.Name, file.Path, file.Hash, false, "Original hash validation failed");
                throw new HashValidationException(targetPath, module.Name);
            }
            _patchLogger.LogValidation("Original File Hash", targetPath, true, $"Hash: {currentHash}");
        }

        // Apply the modification (same as adding the file)
        await AddFileAsync(module, file, patchFiles);
        // This success entry follows the Add entry that AddFileAsync logs for the same path, so
        // each modified file appears in the patch log under both Add and Modify.
        _patchLogger.LogFileOperation(FileOperationType.Modify, module.Name, file.Path, file.Hash, true);
        _logger.LogDebug("Modified file: {Path}", targetPath);
    }

    /// <summary>
    /// Deletes one file after an optional ExpectedHash check. A missing file is logged as a failed
    /// operation but the method returns normally, so the run goes on and the caller still counts
    /// the delete. A hash mismatch throws HashValidationException and the file is not deleted.
    /// </summary>
    private async Task DeleteFileAsync(ModuleInfo module, DeleteFileOperation file)
    {
        // Normalize path for manifest (handle double backslashes and forward slashes)
        var normalizedPath = file.Path.Replace("\\\\", "\\").Replace("/", "\\");
        // Use Path.Combine with normalized relative path
        var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
        
        _patchLogger.LogDebug("Deleting file: {0}", targetPath);
        // This line logs file.Path as given in the manifest, before normalization.
        _patchLogger.LogDebug("Install path: {0}, Manifest path: {1}", module.InstallPath, file.Path);
        
        if (!File.Exists(targetPath))
        {
            _logger.LogWarning("File to delete not found: {Path}", targetPath);
            _patchLogger.LogWarning("File to delete not found: {0}", targetPath);
            _patchLogger.LogFileOperation(FileOperationType.Delete, module.Name, file.Path, file.ExpectedHash, false, "File not found");
            return;
        }

        var fileInfo = new FileInfo(targetPath);
        _patchLogger.LogDebug("File to delete - Size: {0} bytes, Modified: {1}", fileInfo.Length, fileInfo.LastWriteTimeUtc);

        // Validate hash before deletion if provided
        if (!string.IsNullOrEmpty(file.ExpectedHash))
        {
            var actualHash = await HashValidator.GenerateFileHashAsync(targetPath);
            if (actualHash != file.ExpectedHash)
            {
                var error = $"Expected: {file.ExpectedHash}, Actual: {actualHash}";
                _patchLogger.LogValidation("Delete File Hash", targetPath, false, error);
                _patchLogger.LogFileOperation(FileOperationType.Delete, module.Name, file.Path, file.ExpectedHash, false, "Hash validation failed");
                throw new HashValidationException(targetPath, module.Name);
            }
            _patchLogger.LogValidation("Delete File Hash", targetPath, true, $"Hash: {actualHash}");
        }

        // Reached only after the existence check and, when a hash is given, a matching hash.
        File.Delete(targetPath);
        _patchLogger.LogFileOperation(FileOperationType.Delete, module.Name, file.Path, file.ExpectedHash, true);
        _logger.LogDebug("Deleted file: {Path}", targetPath);
    }

    /// <summary>
    /// Creates the target folder, then writes every patch entry whose key starts with
    /// files/{module}/{path}/, keeping each entry's remaining subpath. The trailing slash in the
    /// prefix stops lib from also matching entries under library. A directory with no matching
    /// entries is still created and reported as added. A directory hash mismatch is only a warning,
    /// because files whose write failed leave the folder incomplete.
    /// </summary>
    private async Task AddDirectoryAsync(ModuleInfo module, DirectoryOperation dir, Dictionary<string, byte[]> patchFiles)
    {
        // Normalize path for manifest (handle double backslashes and forward slashes)
        var normalizedPath = dir.Path.Replace("\\\\", "\\").Replace("/", "\\");
        // Use Path.Combine with normalized relative path
        var targetPath = CombineWithinBase(module.InstallPath, normalizedPath);
        
        _patchLogger.LogDebug("Adding directory: {0}", targetPath);
        _patchLogger.LogDebug("Recursive: {0}, Files: {1}, Size: {2} bytes", dir.Recursive, dir.FileCount, dir.Size);
        
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
            _patchLogger.LogDebug("Created directory: {0}", targetPath);
        }

        // Extract directory files from patch
        // Use forward slashes for patch file lookup (ZIP format)
        var dirPrefix = $"files/{module.Name}/{normalizedPath.Replace('\\', '/')}/";
        var directoryFiles = patchFiles.Where(kvp => kvp.Key.StartsWith(dirPrefix)).ToList();
        
        _patchLogger.LogInfo("Extracting {0} files to directory {1}", directoryFiles.Count, normalizedPath);
        
        foreach (var (relativePath, fileData) in directoryFiles)
        {
            // Strips the prefix to get the subpath. For example, key files/Core/lib/sub/a.dll with
            // prefix files/Core/lib/ gives sub/a.dll, which is written to lib\sub\a.dll.
            // CombineWithinBase against targetPath rejects subpaths whose .. segments climb out of
            // the directory.
            var fileRelativePath = relativePath.Substring(dirPrefix.Length);
            // Convert patch file path (forward slashes) to Windows path (backslashes)
            var filePath = CombineWithinBase(targetPath, fileRelativePath.Replace('/', '\\'));
            var fileDir = Path.GetDirectoryName(filePath);
            
            if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }

            // Write file with retry mechanism to handle file locks
            var fileWritten = await WriteFileWithRetryAsync(filePath, fileData);
            
            // Failed writes are skipped here without a log entry; only successful extractions are
            // logged, by file name.
            if (fileWritten)
            {
                _patchLogger.LogDebug("Extracted file: {0}", Path.GetFileName(filePath));
            }
        }

        // Validate directory hash if provided
        // Note: Hash validation might fail if some files were skipped due to locks
        if (!string.IsNullOrEmpty(dir.Hash))
        {
            // The hash is taken over targetPath on disk, not over the patch entries, using the
            // manifest's Recursive flag and ExcludePatterns.
            var actualHash = await HashValidator.GenerateDirectoryHashAsync(targetPath, dir.Recursive, dir.ExcludePatterns);
            if (actualHash != dir.Hash)
            {
                // Don't fail the entire operation - log as warning instead
                _patchLogger.LogWarning("Directory hash mismatch for {0} - This may be expected if files were skipped due to locks. Expected: {1}, Actual: {2}", 
                    targetPath, dir.Hash, actualHash);
            }
            else
            {
                _patchLogger.LogValidation("Directory Hash", targetPath, true, $"Hash: {actualHash}");
            }
        }

        _patchLogger.LogInfo("Successfully added directory: {0}", normalizedPath);
        _logger.LogDebug("Added directory: {Path}", targetPath);
    }

    /// <summary>
    /// Combines basePath and relativePath and returns the combined path unchanged, but only after
    /// checking that its full form is basePath itself or lies under it; otherwise it throws
    /// UnauthorizedAccessException. For example, base C:\App with ..\Other\x.dll resolves to
    /// C:\Other\x.dll and throws, while sub\x.dll resolves to C:\App\sub\x.dll and passes. An
    /// absolute relativePath makes Path.Combine ignore the base, and the check then rejects it
    /// unless it points inside the base.
    /// </summary>
    private static string CombineWithinBase(string basePath, string relativePath)
    {
        var combined = Path.Combine(basePath, relativePath);
        // An empty base is resolved as the current directory, because Path.GetFullPath throws on
        // an empty string.
        var baseFull = Path.GetFullPath(basePath.Length == 0 ? "." : basePath);
        var combinedFull = Path.GetFullPath(combined);
        // Adding a trailing separator makes the prefix test match whole folder names, so
        // C:\AppData\x does not pass as inside C:\App.
        var basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        // The comparison ignores case, as Windows paths do. An exact match is allowed, so the base
        // folder itself is accepted.
        if (!combinedFull.Equals(baseFull, StringComparison.OrdinalIgnoreCase) &&
            !combinedFull.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException($"Path '{relativePath}' resolves outside of '{basePath}'");
        }
        return combined;
    }

}
