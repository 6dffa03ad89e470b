/*
 * Backs up and applies module patches straight from a zip archive, and stops services and
 * processes before patching and starts services after it. Each manifest path is resolved against
 * the module's install path by ResolvePathWithinBase, which throws if the path leaves that
 * directory. Archive content is read from entries named files/<module>/<path>. Within a module,
 * deletions run before modifications and modifications before additions. File writes check a hash
 * computed during the copy, and modifications go through a temporary file; the modify and delete
 * paths drop the target from _hashCache afterwards. StopAllServicesForModulesAsync returns the
 * services it actually stopped, and StartAllServicesForModulesAsync accepts such a list and
 * reorders it before starting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Security;
using Velriro.PatchManager.Shared.Exceptions;
using Velriro.PatchManager.Shared.Extensions;
using Velriro.PatchManager.Shared.Core;

namespace Velriro.PatchManager.Client.Core;

public sealed partial class PatchEngine : IDisposable
{
    #region Streaming Operations

    /// <summary>
    /// Builds one backup covering every file a module's manifest will modify, delete or add, then
    /// extends it with directory backups. The file backup must run first because each directory
    /// backup is written into its BackupLocation. The directory results are then folded into the
    /// same BackupInfo, with TotalSize summed, so a single object describes the whole rollback set.
    /// </summary>
    private async Task<BackupInfo> CreateStreamingBackupAsync(
        List<ModuleInfo> modules,
        PatchManifest manifest,
        PatchConfiguration config,
        string backupLocation)
    {
        _patchLogger.LogInfo("Creating streaming backup...");

        var filesToBackup = new List<BackupFileInfo>();

        foreach (var module in modules)
        {
            // Only the first manifest module whose Name equals the module's Name, compared
            // ordinally and case-sensitively, is used; a module with no match adds nothing to the
            // backup.
            var moduleManifest = manifest.Modules.FirstOrDefault(m => m.Name == module.Name);
            if (moduleManifest == null) continue;

            var ops = moduleManifest.Operations;

            // Track files that will be modified
            if (ops.ModifyFiles != null)
            {
                foreach (var fileOp in ops.ModifyFiles)
                {
                    // TargetPath is resolved here, so a manifest path that escapes the install
                    // directory throws before any backup is written; ManifestPath keeps the raw
                    // manifest text beside it.
                    filesToBackup.Add(new BackupFileInfo
                    {
                        Module = module.Name,
                        TargetPath = ResolvePathWithinBase(module.InstallPath, fileOp.Path),
                        ManifestPath = fileOp.Path,
                        OperationType = BackupOperationType.Modified
                    });
                }
            }

            // Track files that will be deleted
            if (ops.DeleteFiles != null)
            {
                foreach (var fileOp in ops.DeleteFiles)
                {
                    filesToBackup.Add(new BackupFileInfo
                    {
                        Module = module.Name,
                        TargetPath = ResolvePathWithinBase(module.InstallPath, fileOp.Path),
                        ManifestPath = fileOp.Path,
                        OperationType = BackupOperationType.Deleted
                    });
                }
            }

            // Track files that will be added (new files - backup empty marker for rollback)
            if (ops.AddFiles != null)
            {
                foreach (var fileOp in ops.AddFiles)
                {
                    filesToBackup.Add(new BackupFileInfo
                    {
                        Module = module.Name,
                        TargetPath = ResolvePathWithinBase(module.InstallPath, fileOp.Path),
                        ManifestPath = fileOp.Path,
                        OperationType = BackupOperationType.Added
                    });
                }
            }
        }

        // Collect directories to backup
        var directoriesToBackup = await CollectDirectoriesToBackupAsync(modules, manifest);
        _patchLogger.LogInfo("Directories to backup: {0}", directoriesToBackup.Count);

        // Create backup with file operations first
        var backupInfo = await _backupManager.CreateBackupAsync(filesToBackup, config.PatchInfo.Id,
            backupLocation);

        // Create separate backups for each directory
        foreach (var (targetDir, backupPath, moduleName) in directoriesToBackup)
        {
            // A one-entry map is passed for each directory so each call can carry the module name
            // of its own tuple.
            var directoriesToCreate = new Dictionary<string, string> { { targetDir, backupPath } };

            // Create backup for this specific directory and merge with existing backup
            var directoryBackupInfo = await _backupManager.CreateDirectoryBackupAsync(directoriesToCreate,
                config.PatchInfo.Id, backupInfo.BackupLocation, moduleName);

            // Merge files from directory backup into main backup
            foreach (var backedUpFile in directoryBackupInfo.BackedUpFiles)
            {
                // The directory backup's files are appended to the main backup's list, so rollback
                // sees file and directory entries together.
                backupInfo.BackedUpFiles.Add(backedUpFile);
            }

            // Update total size
            backupInfo.TotalSize += directoryBackupInfo.TotalSize;
        }

        return backupInfo;
    }

    /// <summary>
    /// Patches one module and turns any exception into a failed ModulePatchResult instead of
    /// propagating it, so the caller can inspect outcomes module by module. This covers a missing
    /// manifest entry (First throws), hash mismatches, missing archive entries and cancellation,
    /// since OperationCanceledException is caught here too. Operations applied before the exception
    /// stay applied, and the counters on result show how far the module got.
    /// </summary>
    private async Task<ModulePatchResult> ApplyModulePatchStreamingAsync(
        ModuleInfo module,
        PatchManifest manifest,
        ZipArchive archive,
        IProgress<PatchProgress>? progress,
        CancellationToken cancellationToken,
        string productVersion)
    {
        var result = new ModulePatchResult
        {
            ModuleName = module.Name,
            StartTime = DateTime.UtcNow
        };

        try
        {
            _patchLogger.LogInfo("Starting patch for module: {0}", module.Name);

            // Find module-specific manifest
            var moduleManifest = manifest.Modules.First(m => m.Name == module.Name);

            // Apply file operations using streaming
            await ApplyFileOperationsStreamingAsync(module, moduleManifest, archive, result, cancellationToken);

            // productVersion is only used for the log message below; it takes no part in patching.
            result.IsSuccess = true;
            result.StatusMessage = "Module patched successfully";

            if (result.IsSuccess && string.IsNullOrWhiteSpace(productVersion))
            {
                _patchLogger.LogInfo("No productVersion specified for module {0} in configuration", module.Name);
            }

            _patchLogger.LogInfo("Module {0} patched successfully", module.Name);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to patch module {Module}", module.Name);

            result.IsSuccess = false;
            result.StatusMessage = ex.Message;
            result.Errors.Add(ex.Message);

            return result;
        }
        finally
        {
            // result is a reference type, so setting EndTime in finally still reaches the caller
            // after either return.
            result.EndTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Runs the manifest's six operation lists in a fixed order: file deletes, directory deletes,
    /// file modifies, directory modifies, file adds, directory adds. A null list is skipped because
    /// a lifted comparison of null with 0 is false. A counter rises whenever an operation returns
    /// without throwing, including operations that returned early after logging a skip.
    /// </summary>
    private async Task ApplyFileOperationsStreamingAsync(
        ModuleInfo module,
        ModulePatch moduleManifest,
        ZipArchive archive,
        ModulePatchResult result,
        CancellationToken cancellationToken)
    {
        var ops = moduleManifest.Operations;

        // Apply delete operations first
        if (ops.DeleteFiles?.Count > 0)
        {
            foreach (var fileOp in ops.DeleteFiles)
            {
                // Cancellation is checked only between operations, so an operation already running
                // finishes, and the operations before it stay applied.
                cancellationToken.ThrowIfCancellationRequested();
                await DeleteFileWithValidationAsync(module, fileOp);
                result.FilesDeleted++;
            }
        }

        if (ops.DeleteDirectories?.Count > 0)
        {
            foreach (var dirOp in ops.DeleteDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DeleteDirectoryAsync(module, dirOp);
                result.DirectoriesDeleted++;
            }
        }

        // Apply modify operations
        if (ops.ModifyFiles?.Count > 0)
        {
            foreach (var fileOp in ops.ModifyFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ModifyFileStreamingAsync(module, fileOp, archive);
                result.FilesModified++;
            }
        }

        if (ops.ModifyDirectories?.Count > 0)
        {
            foreach (var dirOp in ops.ModifyDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ModifyDirectoryStreamingAsync(module, dirOp, archive);
                result.DirectoriesModified++;
            }
        }

        // Apply add operations
        if (ops.AddFiles?.Count > 0)
        {
            foreach (var fileOp in ops.AddFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await AddFileStreamingAsync(module, fileOp, archive);
                result.FilesAdded++;
            }
        }

        if (ops.AddDirectories?.Count > 0)
        {
            foreach (var dirOp in ops.AddDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await AddDirectoryStreamingAsync(module, dirOp, archive);
                result.DirectoriesAdded++;
            }
        }
    }

    /// <summary>
    /// Writes a new file from its archive entry, with the manifest path normalized to backslashes
    /// on disk and to forward slashes in the zip. For example, "bin/tool.dll" in module "EP" reads
    /// entry "files/EP/bin/tool.dll" and writes &lt;InstallPath&gt;\bin\tool.dll. The hash is
    /// computed while copying, so the content is read only once.
    /// </summary>
    private async Task AddFileStreamingAsync(ModuleInfo module, FileOperation fileOp, ZipArchive archive)
    {
        // Doubled backslashes are collapsed to one first, then each forward slash becomes a
        // backslash.
        var normalizedPath = fileOp.Path.Replace("\\\\", "\\").Replace("/", "\\");
        var targetPath = ResolvePathWithinBase(module.InstallPath, normalizedPath);
        var archiveEntryPath = $"files/{module.Name}/{normalizedPath.Replace('\\', '/')}";

        // A missing entry throws before anything, even the target directory, is created on disk.
        var entry = archive.GetEntry(archiveEntryPath) ??
                   throw new FileNotFoundException($"Archive entry not found: {archiveEntryPath}");

        _patchLogger.LogDebug("Streaming file: {0} ({1:N0} bytes)", targetPath, entry.Length);

        // Ensure target directory exists
        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir))
        {
            // CreateDirectory also creates missing parents and does nothing if the directory
            // already exists.
            Directory.CreateDirectory(targetDir);
        }

        // Stream the file with concurrent access retry
        string? computedHash = null;
        // computedHash is a captured local, so the value set inside the delegate can be checked
        // after the retry helper returns.
        var success = await ExecuteFileStreamOperationWithRetryAsync(
            targetPath,
            async () =>
            {
                using var entryStream = entry.Open();
                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // handles out during the write; the buffer is 262144 bytes (256 KiB).
                using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, bufferSize: 262144, useAsync: true);

                // Copy with hash calculation
                computedHash = await entryStream.CopyToWithHashAsync(fileStream);
            },
            "streaming add operation");

        // A false result means the helper gave up on this path. The skip is logged, no hash check
        // runs, and the caller still counts the file as added.
        if (!success)
        {
            _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, fileOp.Path, fileOp.Hash ?? string.Empty, false, "File skipped (system-protected)");
            return;
        }

        // Validate hash
        if (!string.IsNullOrEmpty(fileOp.Hash) && computedHash != fileOp.Hash)
        {
            // The comparison is ordinal and case-sensitive, so fileOp.Hash must use the same text
            // format CopyToWithHashAsync returns. An empty manifest hash skips the check. On a
            // mismatch the written file is removed before throwing, so the unverified content does
            // not stay at targetPath.
            File.Delete(targetPath);
            throw new InvalidOperationException($"Hash mismatch for {fileOp.Path}");
        }

        _patchLogger.LogFileOperation(FileOperationType.Add, module.Name, fileOp.Path, computedHash ?? string.Empty, true, null);
    }

    /// <summary>
    /// Replaces an existing file with its archive version through a temporary file next to the
    /// target. Optional hash checks guard both ends. The file on disk must match OriginalHash
    /// before anything is written, and the extracted copy must match Hash before it replaces the
    /// original. A mismatch at either point therefore leaves the original untouched.
    /// </summary>
    private async Task ModifyFileStreamingAsync(ModuleInfo module, ModifyFileOperation fileOp, ZipArchive archive)
    {
        var normalizedPath = fileOp.Path.Replace("\\\\", "\\").Replace("/", "\\");
        var targetPath = ResolvePathWithinBase(module.InstallPath, normalizedPath);
        var fileName = Path.GetFileName(targetPath);

        // A missing file named ftk.exe or FtkNaExeFileName, compared case-insensitively, is
        // skipped with a warning, and the caller still counts it as modified. Any other missing
        // file is not skipped here and goes on to the checks below.
        if (string.Equals(fileName, "ftk.exe", StringComparison.OrdinalIgnoreCase) &&
            !File.Exists(targetPath))
        {
            _patchLogger.LogWarning(
                "{0} is not available at {1}. Skipping replacement and continuing with next file.",
                "ftk.exe",
                targetPath);
            return;
        }

        if (string.Equals(fileName, FtkNaExeFileName, StringComparison.OrdinalIgnoreCase) &&
            !File.Exists(targetPath))
        {
            _patchLogger.LogWarning(
                "{0} is not available at {1}. Skipping replacement and continuing with next file.",
                FtkNaExeFileName,
                targetPath);
            return;
        }

        // Validate original hash
        if (!string.IsNullOrEmpty(fileOp.OriginalHash))
        {
            // The current hash comes from _hashCache. The modify and delete paths drop the entry
            // after changing a file, so a later lookup does not return the old hash.
            var actualHash = await _hashCache.GetFileHashAsync(targetPath);
            if (actualHash != fileOp.OriginalHash)
            {
                throw new InvalidOperationException(
                    $"Original file hash mismatch for {fileOp.Path}. File may have been modified.");
            }
        }

        var archiveEntryPath = $"files/{module.Name}/{normalizedPath.Replace('\\', '/')}";
        var entry = archive.GetEntry(archiveEntryPath) ??
                   throw new FileNotFoundException($"Archive entry not found: {archiveEntryPath}");

        _patchLogger.LogDebug("Streaming modified file: {0}", targetPath);

        // Use temporary file for atomic operation
        var tempPath = $"{targetPath}.tmp{Guid.NewGuid():N}";

        // tempPath is targetPath plus ".tmp" and the 32 hex digits of a new Guid in "N" format,
        // which has no hyphens. For example, app.dll becomes app.dll.tmp followed by those digits,
        // in the same directory as the target.
        try
        {
            // Extract to temporary file with hash calculation
            using (Stream entryStream = entry.Open())
            using (var tempStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 262144, useAsync: true))
            {
                // The using block must close tempStream before the replace below, because the temp
                // file was opened with FileShare.None. A new-hash mismatch throws here, and the
                // finally block removes the temp file.
                var computedHash = await entryStream.CopyToWithHashAsync(tempStream);

                // Validate new file hash
                if (!string.IsNullOrEmpty(fileOp.Hash) && computedHash != fileOp.Hash)
                {
                    throw new InvalidOperationException($"New file hash mismatch for {fileOp.Path}");
                }
            }

            // Replace original file with concurrent access retry
            var success = await ExecuteFileReplaceOperationWithRetryAsync(tempPath, targetPath, fileOp.Path);

            // When the replace helper returns false the original stays in place, the skip is
            // logged and the cache entry is left as it was.
            if (!success)
            {
                _patchLogger.LogFileOperation(FileOperationType.Modify, module.Name, fileOp.Path, fileOp.Hash ?? string.Empty, false, "File skipped (system-protected)");
                return;
            }

            // Invalidation comes only after a successful replace, so the next GetFileHashAsync
            // rehashes the new content.
            _hashCache.InvalidateFile(targetPath);
            _patchLogger.LogFileOperation(FileOperationType.Modify, module.Name, fileOp.Path, fileOp.Hash ?? string.Empty, true, null);
        }
        finally
        {
            // Clean up temp file if it still exists
            if (File.Exists(tempPath))
            {
                // This covers any path on which the temp file remains, such as a hash mismatch or
                // a skipped replace. Delete errors are swallowed so they cannot mask the exception
                // that ended the try.
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }
    }

    /// <summary>
    /// Deletes one file after an optional check against ExpectedHash. A file that is already
    /// missing only logs a warning and returns, and the caller still counts it as deleted. A hash
    /// mismatch throws and leaves the file in place.
    /// </summary>
    private async Task DeleteFileWithValidationAsync(ModuleInfo module, DeleteFileOperation fileOp)
    {
        var normalizedPath = fileOp.Path.Replace("\\\\", "\\").Replace("/", "\\");
        var targetPath = ResolvePathWithinBase(module.InstallPath, normalizedPath);

        if (!File.Exists(targetPath))
        {
            _patchLogger.LogWarning("File to delete not found: {0}", targetPath);
            return;
        }

        // Validate file hash before deletion
        if (!string.IsNullOrEmpty(fileOp.ExpectedHash))
        {
            var actualHash = await _hashCache.GetFileHashAsync(targetPath);
            if (actualHash != fileOp.ExpectedHash)
            {
                throw new InvalidOperationException(
                    $"File hash mismatch for deletion: {fileOp.Path}. File may have been modified.");
            }
        }

        File.Delete(targetPath);
        // The cache entry is dropped so later hash lookups do not return the deleted file's old
        // hash.
        _hashCache.InvalidateFile(targetPath);

        _patchLogger.LogFileOperation(FileOperationType.Delete, module.Name, fileOp.Path, fileOp.ExpectedHash ?? string.Empty, true, null);
    }

    /// <summary>
    /// Creates the target directory and extracts every archive entry under
    /// files/&lt;module&gt;/&lt;path&gt;/, matched case-insensitively, keeping the layout below
    /// that prefix. Existing files are overwritten through FileMode.Create, and files on disk that
    /// have no entry are left alone. No hash is checked, and files are copied one after another
    /// with a 65536-byte buffer. For example, path "data" in module "FTK" takes entry
    /// "files/FTK/data/sub/a.txt" to &lt;InstallPath&gt;\data\sub\a.txt.
    /// </summary>
    private async Task AddDirectoryStreamingAsync(ModuleInfo module, DirectoryOperation dirOp, ZipArchive archive)
    {
        var normalizedPath = dirOp.Path.Replace("\\\\", "\\").Replace("/", "\\");
        var targetDir = ResolvePathWithinBase(module.InstallPath, normalizedPath);

        // Create directory
        Directory.CreateDirectory(targetDir);

        // Extract files matching the directory path from archive
        var dirPrefix = $"files/{module.Name}/{normalizedPath.Replace('\\', '/')}/";
        var entries = archive.Entries
            .Where(e => e.FullName.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var entry in entries)
        {
            // A zip entry for a folder ends in '/', which gives it an empty Name. Such entries are
            // skipped here but still counted in the number logged below.
            if (string.IsNullOrEmpty(entry.Name)) continue; // Skip directory entries

            // Get relative path within directory
            var relativePath = entry.FullName.Substring(dirPrefix.Length);
            // Each relative path is resolved again within targetDir, so an entry name with ".."
            // segments throws instead of writing outside the directory.
            var targetFilePath = ResolvePathWithinBase(targetDir, relativePath.Replace('/', '\\'));

            // Ensure target directory exists
            var targetFileDir = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(targetFileDir))
            {
                Directory.CreateDirectory(targetFileDir);
            }

            // Stream the file
            using var entryStream = entry.Open();
            using var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 65536, useAsync: true);

            // The using declarations dispose both streams at the end of each iteration, so only
            // one entry and one output file are open at a time.
            await entryStream.CopyToAsync(fileStream);
        }

        _patchLogger.LogInfo("Added directory: {0} ({1} files)", dirOp.Path, entries.Count);
    }

    /// <summary>
    /// Brings a directory in line with the archive. If the directory exists, its current hash is
    /// optionally checked with the manifest's Recursive and ExcludePatterns settings. Unless
    /// PreserveExtraSubdirectories is set, its contents are then emptied. The extraction itself is
    /// delegated to AddDirectoryStreamingAsync. A missing directory skips both the check and the
    /// cleanup and is simply created and filled.
    /// </summary>
    private async Task ModifyDirectoryStreamingAsync(ModuleInfo module, ModifyDirectoryOperation dirOp,
        ZipArchive archive)
    {
        var normalizedPath = dirOp.Path.Replace("\\\\", "\\").Replace("/", "\\");
        var targetPath = ResolvePathWithinBase(module.InstallPath, normalizedPath);

       _patchLogger.LogDebug("Modifying directory: {0}", targetPath);
       _patchLogger.LogDebug("PreserveExtra: {0}", dirOp.PreserveExtraSubdirectories);

        // Check if directory to modify exists
        if (!Directory.Exists(targetPath))
        {
            _patchLogger.LogWarning("Directory to modify does not exist: {0}, treating as new directory", targetPath);
            // If directory doesn't exist, fall back to creating it (like AddDirectory)
        }
        else
        {
            // Validate original hash if provided
            if (!string.IsNullOrEmpty(dirOp.OriginalHash))
            {
                // The hash check runs before any deletion, so a HashValidationException leaves the
                // directory as it was.
                var actualHash = await HashValidator.GenerateDirectoryHashAsync(
                    targetPath,
                    dirOp.Recursive,
                    dirOp.ExcludePatterns);

                if (actualHash != dirOp.OriginalHash)
                {
                    _patchLogger.LogValidation("Original Directory Hash", targetPath, false,
                        $"Expected: {dirOp.OriginalHash}, Actual: {actualHash}");
                    throw new HashValidationException(targetPath, module.Name);
                }

                _patchLogger.LogValidation("Original Directory Hash", targetPath, true, $"Hash: {actualHash}");
            }

            // If we should remove subdirectories that don't exist in source
            if (!dirOp.PreserveExtraSubdirectories)
            {
                // Delete all files in the target directory first
                var existingFiles = Directory.GetFiles(targetPath, "*", SearchOption.AllDirectories);
                // Every file below targetPath is removed, and ExcludePatterns is not applied here,
                // so files the hash ignored are deleted too; targetPath itself is kept.
                foreach (var filePath in existingFiles)
                {
                    File.Delete(filePath);
                }

                // Delete subdirectories recursively (bottom-up)
                var existingSubDirs = Directory.GetDirectories(targetPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length); // Delete deepest directories first

                // A child's path is always longer than its parent's, so sorting by length in
                // descending order removes children first. Since all files are already gone, each
                // non-recursive Delete finds its directory empty. The Exists check tolerates a
                // directory that is already gone.
                foreach (var subDir in existingSubDirs)
                {
                    if (Directory.Exists(subDir))
                    {
                        Directory.Delete(subDir, false); // Not recursive since we're going bottom-up
                    }
                }

                _patchLogger.LogDebug("Cleaned directory contents: {0}", targetPath);
            }
        }

        // Add/update files from the archive
        await AddDirectoryStreamingAsync(module, dirOp, archive);

        _patchLogger.LogInfo("Successfully modified directory: {0}", normalizedPath);
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Resolves relativePath against basePath and throws InvalidOperationException if the full
    /// result lies outside basePath's full path, comparing without regard to case. The combined
    /// path is returned, not its fully resolved form. For example, base C:\App with
    /// "..\Other\x.dll" resolves to C:\Other\x.dll, which neither equals C:\App nor starts with
    /// C:\App\, so it throws; "bin\x.dll" gives C:\App\bin\x.dll and passes. A rooted relativePath
    /// replaces the base in Path.Combine and is caught by the same test.
    /// </summary>
    private static string ResolvePathWithinBase(string basePath, string relativePath)
    {
        var combined = Path.Combine(basePath, relativePath);
        // An empty path is resolved as ".", which is the current directory.
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        var combinedFull = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
        // The trailing separator stops a sibling such as C:\AppData from passing as inside C:\App,
        // while the equality test still allows the base itself.
        var basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;

        if (!string.Equals(combinedFull, baseFull, StringComparison.OrdinalIgnoreCase) &&
            !combinedFull.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Path '{relativePath}' resolves outside of '{basePath}'");
        }

        return combined;
    }

    /// <summary>
    /// Service names from all modules are merged into a set that ignores case, so a service shared
    /// by several modules is stopped only once. Blank names are ignored. Services that are not
    /// installed are skipped with a warning and are left out of the returned list, so they are not
    /// restarted later. A failed stop propagates and ends the phase, after the services stopped
    /// before it are started again.
    /// </summary>
    private async Task<List<string>> StopAllServicesForModulesAsync(List<ModuleInfo> modules, IProgress<string>? progress)
    {
        // A name is added only after its stop succeeds, so when the catch block runs the list
        // holds exactly the services to bring back.
        var stoppedServices = new List<string>();

        try
        {
            _patchLogger.LogInfo("========================================================================");
            _patchLogger.LogInfo("PHASE 1: STOPPING ALL SERVICES BEFORE PATCHING");
            _patchLogger.LogInfo("========================================================================");

            // Collect all unique service names from all modules
            var allServiceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var module in modules)
            {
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

            if (allServiceNames.Count == 0)
            {
                _patchLogger.LogInfo("No services configured for any modules - skipping service stop phase");
                return stoppedServices;
            }

            _patchLogger.LogInfo("Found {0} unique service(s) across {1} module(s): {2}",
                allServiceNames.Count, modules.Count, string.Join(", ", allServiceNames));

            progress?.Report($"Stopping {allServiceNames.Count} service(s) before patching...");

            // Stop all services
            foreach (var serviceName in allServiceNames)
            {
                if (!_serviceController.ServiceExists(serviceName))
                {
                    var warningMessage = $"WARNING: Service '{serviceName}' not found. Proceeding without stopping service.";
                    progress?.Report(warningMessage);
                    _patchLogger.LogWarning("Service {0} not found on this machine. Proceeding without stopping service.", serviceName);
                    continue;
                }

                progress?.Report($"Stopping service: {serviceName}...");
                _patchLogger.LogInfo("Stopping service: {0}", serviceName);

                var stopwatch = Stopwatch.StartNew();
                // Each stop is awaited before the next begins, so services stop one at a time in
                // HashSet enumeration order, which is unspecified.
                await StopServiceWithRetryAsync(serviceName, "All Modules");
                stopwatch.Stop();

                _patchLogger.LogServiceOperation(serviceName, ServiceOperationType.Stop, true, stopwatch.Elapsed);
                stoppedServices.Add(serviceName);
                progress?.Report($"Service {serviceName} stopped successfully");
            }

            _patchLogger.LogInfo("Service stop phase completed - {0} of {1} services stopped successfully",
                stoppedServices.Count, allServiceNames.Count);
            progress?.Report("Service stop phase completed");

            return stoppedServices;
        }
        catch (Exception ex)
        {
            _patchLogger.LogError(ex, "Failed to stop all services");
            await RestartStoppedServicesAsync(stoppedServices, progress);
            throw;
        }
    }

    /// <summary>
    /// Builds a case-insensitive set of process names and tries to terminate each one, collecting
    /// failures so every name is attempted before the phase fails. Every module adds the processing
    /// host and ftk.exe, so the set is empty only when modules is empty. Modules named exactly DPM,
    /// EP or FTK, compared case-sensitively, add their own extra names.
    /// </summary>
    private async Task TerminateAllProcessesForModulesAsync(List<ModuleInfo> modules, IProgress<string>? progress)
    {
        try
        {
            _patchLogger.LogInfo("========================================================================");
            _patchLogger.LogInfo("PHASE 2: TERMINATING ALL PROCESSES BEFORE PATCHING");
            _patchLogger.LogInfo("========================================================================");

            var processesToTerminate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For each module, terminate processing host and FTK, plus module-specific processes
            foreach (var module in modules)
            {
                processesToTerminate.Add(ProcessingHostProcessName);
                processesToTerminate.Add("ftk.exe");

                if (module.Name == "DPM")
                {
                    processesToTerminate.Add(ProcessingManagerProcessName);
                    _patchLogger.LogInfo("DPM module detected - will check for ProcessingManager.exe");
                }
                else if (module.Name == "EP")
                {
                    processesToTerminate.Add(ProcessingEngineProcessName);
                    processesToTerminate.Add(PliMonitorProcessName);
                    processesToTerminate.Add(AdLoaderProcessName);
                    processesToTerminate.Add(AdIndexerProcessName);
                    processesToTerminate.Add(AdProcessorProcessName);
                    _patchLogger.LogInfo("EP module detected - will check for ProcessingEngine.exe, PLImonitor.exe, ADLoader.exe, ADIndexer.exe and ADProcessor.exe");
                }
                else if (module.Name == "FTK")
                {
                    processesToTerminate.Add(FtkPlusProcessName);
                    processesToTerminate.Add(FtkPlusLiteProcessName);
                    _patchLogger.LogInfo("FTK module detected - will check for FTKPlus.exe and FTKPlusLite.exe");
                }
            }

            if (processesToTerminate.Count == 0)
            {
                _patchLogger.LogInfo("No processes to terminate - skipping process termination phase");
                return;
            }

            _patchLogger.LogInfo("Found {0} unique process(es) across {1} module(s): {2}",
                processesToTerminate.Count, modules.Count, string.Join(", ", processesToTerminate));

            progress?.Report($"Terminating {processesToTerminate.Count} process(es) before patching...");

            var failedProcesses = new List<string>();
            var terminatedProcesses = new List<string>();

            // Terminate each process
            foreach (var processName in processesToTerminate)
            {
                try
                {
                    progress?.Report($"Checking for {processName}...");
                    var stopwatch = Stopwatch.StartNew();

                    // 10000 is passed as the second argument. A true result is logged as
                    // terminated, and false is logged as not running.
                    var wasTerminated = await _processManager.FindAndTerminateProcessAsync(processName, 10000);
                    stopwatch.Stop();

                    if (wasTerminated)
                    {
                        terminatedProcesses.Add(processName);
                        _logger.LogInformation("Process {Process} terminated successfully in {Elapsed}ms",
                            processName, stopwatch.ElapsedMilliseconds);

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
                    // Only ProcessTerminationException is collected here. Any other exception
                    // leaves the loop at once and reaches the outer catch without the summary
                    // being logged.
                    failedProcesses.Add(processName);
                    _logger.LogError(ex, "Failed to terminate process {Process}", processName);

                    _patchLogger.LogError(ex, $"FAILED TO TERMINATE: {processName}");
                    progress?.Report($"Failed to terminate {processName}");
                }
            }

            // Summary
            _patchLogger.LogInfo("========================================================================");
            _patchLogger.LogInfo("PROCESS TERMINATION SUMMARY:");
            _patchLogger.LogInfo("   Terminated: {0}", terminatedProcesses.Count);
            _patchLogger.LogInfo("   Failed: {0}", failedProcesses.Count);
            _patchLogger.LogInfo("========================================================================");

            // Throw exception if any processes failed to terminate
            if (failedProcesses.Count > 0)
            {
                // The PatchException carries the code PROCESS_TERMINATION_FAILED and the names of
                // all modules in this batch, joined with ", ".
                var errorMessage = $"Cannot proceed with patching because {failedProcesses.Count} process(es) could not be terminated: {string.Join(", ", failedProcesses)}";
                throw new PatchException("PROCESS_TERMINATION_FAILED", errorMessage, string.Join(", ", modules.Select(m => m.Name)), null);
            }

            _patchLogger.LogInfo("Process termination phase completed successfully");
        }
        catch (Exception ex)
        {
            // The outer catch logs and rethrows everything, including the PatchException above;
            // processes already terminated are not restarted.
            _patchLogger.LogError(ex, "Failed to terminate all processes");
            throw;
        }
    }

    /// <summary>
    /// Starts the given services one at a time, in the order ServiceStartOrder.Order returns.
    /// Services that are not installed are skipped with a warning. A failed start is logged and
    /// rethrown, leaving earlier services running and later ones not started. The method never
    /// returns false, because every path that returns gives true.
    /// </summary>
    private async Task<bool> StartAllServicesForModulesAsync(List<string> servicesToStart, IProgress<string>? progress)
    {
        try
        {
            _patchLogger.LogInfo("========================================================================");
            _patchLogger.LogInfo("PHASE 4: STARTING ALL SERVICES AFTER PATCHING");
            _patchLogger.LogInfo("========================================================================");

            // A null or empty list does nothing and still counts as success.
            if (servicesToStart == null || servicesToStart.Count == 0)
            {
                _patchLogger.LogInfo("No services to start - skipping service start phase");
                return true;
            }

            // The reordered list replaces the parameter, so the log lines and the loop below
            // follow the new order.
            servicesToStart = ServiceStartOrder.Order(servicesToStart);
            _patchLogger.LogInfo("Starting {0} service(s): {1}", servicesToStart.Count, string.Join(", ", servicesToStart));

            progress?.Report($"Starting {servicesToStart.Count} service(s) after patching...");

            // Start all services
            foreach (var serviceName in servicesToStart)
            {
                if (!_serviceController.ServiceExists(serviceName))
                {
                    var warningMessage = $"WARNING: Service '{serviceName}' not found. Proceeding without starting service.";
                    progress?.Report(warningMessage);
                    _patchLogger.LogWarning("Service {0} not found on this machine. Proceeding without starting service.", serviceName);
                    continue;
                }

                progress?.Report($"Starting service: {serviceName}...");
                _patchLogger.LogInfo("Starting service: {0}", serviceName);

                var stopwatch = Stopwatch.StartNew();
                await StartServiceWithRetryAsync(serviceName, "All Modules");
                stopwatch.Stop();

                _patchLogger.LogServiceOperation(serviceName, ServiceOperationType.Start, true, stopwatch.Elapsed);
                progress?.Report($"Service {serviceName} started successfully");
            }

            // Both counts are servicesToStart.Count, so the summary also counts services that were
            // skipped as not found.
            _patchLogger.LogInfo("Service start phase completed - {0} of {1} services started successfully",
                servicesToStart.Count, servicesToStart.Count);
            progress?.Report("Service start phase completed");

            return true;
        }
        catch (Exception ex)
        {
            _patchLogger.LogError(ex, "Failed to start all services");
            throw;
        }
    }

    #endregion
}
