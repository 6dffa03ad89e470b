/*
 * Copies the files an update is about to change into a backup folder, records each entry with its
 * hash in backup-manifest.json, and later copies them back or deletes files the update added.
 * There are three backup entry points: a per-file list, an older source-to-relative path map, and
 * whole folder trees. Each one clears the shared skip list, creates the folder, copies its
 * entries, re-hashes the stored copies through VerifyBackupAsync, writes the manifest and then
 * logs skipped files. If any of them fails, it deletes the backup folder only when that call
 * created it, then rethrows. Restore takes a BackupInfo, usually from LoadBackupManifestAsync, and
 * handles its entries one by one. Fonts found locked during backup are recorded without a copy,
 * and restore passes over every entry whose path looks like a font.
 */
using Velriro.PatchManager.Shared;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Security;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Text.Json;

namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Handles backup creation and restoration for patch files
/// </summary>
public sealed class BackupManager
{
    /// <summary>
    /// Diagnostic logger using named placeholders such as {Path}, while _patchLogger gets the
    /// step-by-step record with numbered placeholders such as {0}; most events are written to both.
    /// </summary>
    private readonly ILogger<BackupManager> _logger;
    /// <summary>
    /// Receives the operation record, including banner lines, per-file results and the pass or fail
    /// outcomes reported through LogValidation.
    /// </summary>
    private readonly IPatchLogger _patchLogger;
    private readonly HashCache _hashCache;
    /// <summary>
    /// The same options are used both to write and to read backup-manifest.json, so the loader
    /// parses the text with the settings the saver used.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Shared by every operation on this instance and guarded by the lock below, because skips can
    /// be recorded during both backup and restore. Each backup clears it when it starts, so its
    /// summary lists only its own skips.
    /// </summary>
    private readonly List<string> _skippedBackupFiles = new();
    private readonly object _skippedBackupLock = new();

    /// <summary>
    /// Every dependency is checked here, so a missing one fails at construction instead of partway
    /// through a backup or restore.
    /// </summary>
    public BackupManager(ILogger<BackupManager> logger, IPatchLogger patchLogger, HashCache hashCache)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _patchLogger = patchLogger ?? throw new ArgumentNullException(nameof(patchLogger));
        _hashCache = hashCache ?? throw new ArgumentNullException(nameof(hashCache));
        _jsonOptions = JsonDefaults.WriteOptions;
    }

    /// <summary>
    /// Creates a backup of specified files
    /// </summary>
    public async Task<BackupInfo> CreateBackupAsync(
        List<BackupFileInfo> fileInfos,
        Guid patchId,
        string? backupLocation = null)
    {
        // Entries are handled in list order. Added entries are only recorded; every other entry
        // whose target file exists is copied through BackupSingleFileAsync. A target that does not
        // exist is logged and gets no record at all, so a later restore leaves that path
        // untouched. A single failed copy aborts the whole call.
        ArgumentNullException.ThrowIfNull(fileInfos);

        _logger.LogInformation("Creating backup for {Count} files", fileInfos.Count);
        _patchLogger.LogInfo("==== BACKUP OPERATION STARTED ====");
        _patchLogger.LogInfo("Files to backup: {0}", fileInfos.Count);

        lock (_skippedBackupLock)
        {
            _skippedBackupFiles.Clear();
        }

        // Generate backup location if not provided
        if (backupLocation == null)
        {
            // Without a caller-supplied path, a new folder named from the current local time is
            // used under the machine-wide application data folder.
            backupLocation = GenerateDefaultBackupLocation();
        }

        _patchLogger.LogInfo("Backup location: {0}", backupLocation);

        // Create backup directory
        var createdBackupLocation = !Directory.Exists(backupLocation);
        // createdBackupLocation records whether this call made the folder. The catch block uses
        // it, so a failed backup removes only a folder made here and never one the caller passed
        // in that already held files.
        if (createdBackupLocation)
        {
            Directory.CreateDirectory(backupLocation);
            _patchLogger.LogInfo("Created backup directory: {0}", backupLocation);
        }
        else
        {
            // An existing folder is reused as it is: copies overwrite same-named files inside it,
            // the manifest is rewritten, and on failure nothing in it is deleted.
            _patchLogger.LogWarning("Backup directory already exists: {0}", backupLocation);
        }

        // Timestamp is taken in UTC, whereas the default folder name is built from local time.
        var backupInfo = new BackupInfo
        {
            PatchId = patchId,
            BackupLocation = backupLocation,
            Timestamp = DateTime.UtcNow
        };

        long totalSize = 0;

        try
        {
            // Backup each file
            foreach (var fileInfo in fileInfos)
            {
                // For "Added" operations, track in manifest but don't copy (rollback will delete)
                if (fileInfo.OperationType == BackupOperationType.Added)
                {
                    // An empty BackupPath keeps this entry out of VerifyBackupAsync, and a zero
                    // Size keeps it out of TotalSize. RestoreBackupAsync deletes OriginalPath for
                    // Added entries instead of copying anything. No existence check is made, so
                    // the entry is recorded even though the target may not exist yet.
                    var addedFileRecord = new BackupFile
                    {
                        Module = fileInfo.Module,
                        OriginalPath = fileInfo.TargetPath,
                        BackupPath = string.Empty,  // No backup file for Added operations
                        ManifestPath = fileInfo.ManifestPath,
                        Hash = string.Empty,
                        Size = 0,
                        OperationType = BackupOperationType.Added
                    };
                    backupInfo.BackedUpFiles.Add(addedFileRecord);
                    _patchLogger.LogInfo("Tracked new file for rollback: {0}", fileInfo.ManifestPath);
                    continue;
                }

                // For "Modified" operations, backup original file
                if (!File.Exists(fileInfo.TargetPath))
                {
                    // Skipping here leaves no record for this path, unlike a locked font, which
                    // still gets an entry with an empty BackupPath.
                    _logger.LogWarning("Source file not found, skipping backup: {Path}", fileInfo.TargetPath);
                    _patchLogger.LogWarning("Source file not found, skipping backup: {0}", fileInfo.TargetPath);
                    continue;
                }

                // This FileInfo serves only the size in the debug line; the record's Size is read
                // again inside BackupSingleFileAsync.
                var fileInfo_disk = new FileInfo(fileInfo.TargetPath);
                _patchLogger.LogDebug("Processing backup for: {0} (Size: {1} bytes)", fileInfo.TargetPath, fileInfo_disk.Length);

                // A null result means the copy or hash check failed; rollback could not restore
                // that file, so the whole backup fails.
                var backupFile = await BackupSingleFileAsync(fileInfo, backupLocation);
                if (backupFile != null)
                {
                    backupInfo.BackedUpFiles.Add(backupFile);
                    // A locked font comes back as a record with Size 0, so it adds nothing to
                    // totalSize but still appears in BackedUpFiles.
                    totalSize += backupFile.Size;
                    _patchLogger.LogInfo("Successfully backed up: {0} -> {1} ({2})", 
                        Path.GetFileName(fileInfo.TargetPath), 
                        Path.GetFileName(backupFile.BackupPath),
                        fileInfo.OperationType);
                }
                else
                {
                    _patchLogger.LogError(new Exception("Backup failed"), "Failed to backup file: " + fileInfo.TargetPath);
                    // The throw happens inside the try, so control goes to the catch below, which
                    // logs the failure, may delete the folder and rethrows this IOException to the
                    // caller.
                    throw new IOException("Failed to backup file: " + fileInfo.TargetPath);
                }
            }

            backupInfo.TotalSize = totalSize;
            // Example: a totalSize of 5,242,880 bytes logs as 5.00 MB, computed as bytes divided
            // by 1024 twice.
            _patchLogger.LogInfo("Total backup size: {0:F2} MB ({1} bytes)", totalSize / 1024.0 / 1024.0, totalSize);

            // Verify backup integrity
            _patchLogger.LogInfo("Starting backup verification", Array.Empty<object>());
            // A failed verification is logged and stored in IsVerified but does not throw; the
            // manifest is still written and the BackupInfo returned, so callers learn the outcome
            // only from IsVerified.
            backupInfo.IsVerified = await VerifyBackupAsync(backupInfo);
            if (backupInfo.IsVerified)
            {
                _patchLogger.LogValidation("Backup Integrity", backupLocation, true, "All files verified successfully");
            }
            else
            {
                _patchLogger.LogValidation("Backup Integrity", backupLocation, false, "Some files failed verification");
            }

            // Save backup manifest
            await SaveBackupManifestAsync(backupInfo);
            // The manifest is saved after verification, so the stored JSON carries IsVerified and
            // TotalSize. If the write throws, the catch block deletes a folder this call created.
            _patchLogger.LogInfo("Backup manifest saved", Array.Empty<object>());

            // Generate skipped backup files summary
            lock (_skippedBackupLock)
            {
                // The list is read under the lock because TrackSkippedBackupFile, called from
                // backup and restore code alike, may add to it from another operation on this
                // instance.
                if (_skippedBackupFiles.Count > 0)
                {
                    _patchLogger.LogWarning("==== SKIPPED BACKUP FILES SUMMARY ====");
                    _patchLogger.LogWarning("Total files skipped during backup: {0}", _skippedBackupFiles.Count);
                    
                    foreach (var skippedFile in _skippedBackupFiles)
                    {
                        _patchLogger.LogWarning("  - {0}", skippedFile);
                    }

                    _patchLogger.LogWarning("Note: Skipped files (typically fonts) were not backed up. This is expected.", Array.Empty<object>());
                }
            }

            _logger.LogInformation("Backup created successfully: {Location}, Size: {Size:N0} bytes", backupLocation, totalSize);
            _patchLogger.LogInfo("==== BACKUP OPERATION COMPLETED ====");

            return backupInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create backup");
            _patchLogger.LogError(ex, "Backup operation failed");

            // Cleanup partial backup, only in a folder this call created
            try
            {
                // The recursive delete removes every copy and any manifest already written. It
                // runs only for a folder this call created and that still exists.
                if (createdBackupLocation && Directory.Exists(backupLocation))
                {
                    _patchLogger.LogInfo("Cleaning up partial backup directory: {0}", backupLocation);
                    Directory.Delete(backupLocation, true);
                    _patchLogger.LogInfo("Partial backup cleaned up successfully", Array.Empty<object>());
                }
            }
            catch (Exception cleanupEx)
            {
                // A cleanup error is logged and swallowed, so the caller receives the backup
                // failure rather than the cleanup failure.
                _patchLogger.LogError(cleanupEx, "Failed to cleanup partial backup");
            }

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// Creates a backup of specified files (old signature for backward compatibility)
    /// </summary>
    [Obsolete("Use the overload that accepts List<BackupFileInfo> for better metadata tracking")]
    public async Task<BackupInfo> CreateBackupAsync(
        Dictionary<string, string> files,
        Guid patchId,
        string? backupLocation = null)
    {
        // Each key is a source file on disk and each value is the relative path used under the
        // files subfolder and stored as ManifestPath. Every copied entry is recorded as Modified,
        // with its Module guessed from the value. Otherwise the steps, the cleanup rule and the
        // verification match the list overload.
        ArgumentNullException.ThrowIfNull(files);

        _logger.LogInformation("Creating backup for {Count} files", files.Count);
        _patchLogger.LogInfo("==== BACKUP OPERATION STARTED ====");
        _patchLogger.LogInfo("Files to backup: {0}", files.Count);

        lock (_skippedBackupLock)
        {
            _skippedBackupFiles.Clear();
        }

        // Generate backup location if not provided
        if (backupLocation == null)
        {
            backupLocation = GenerateDefaultBackupLocation();
        }

        _patchLogger.LogInfo("Backup location: {0}", backupLocation);

        // Create backup directory
        var createdBackupLocation = !Directory.Exists(backupLocation);
        if (createdBackupLocation)
        {
            Directory.CreateDirectory(backupLocation);
            _patchLogger.LogInfo("Created backup directory: {0}", backupLocation);
        }
        else
        {
            _patchLogger.LogWarning("Backup directory already exists: {0}", backupLocation);
        }

        var backupInfo = new BackupInfo
        {
            PatchId = patchId,
            BackupLocation = backupLocation,
            Timestamp = DateTime.UtcNow
        };

        long totalSize = 0;

        try
        {
            // Backup each file
            foreach (var (sourcePath, targetPath) in files)
            {
                if (!File.Exists(sourcePath))
                {
                    _logger.LogWarning("Source file not found, skipping backup: {Path}", sourcePath);
                    _patchLogger.LogWarning("Source file not found, skipping backup: {0}", sourcePath);
                    continue;
                }

                var fileInfo = new FileInfo(sourcePath);
                _patchLogger.LogDebug("Processing backup for: {0} (Size: {1} bytes)", sourcePath, fileInfo.Length);

                // sourcePath is the file that is read and hashed; targetPath only decides where
                // the copy lands and what is stored as ManifestPath and Module.
                var backupFile = await BackupSingleFileAsync(sourcePath, targetPath, backupLocation);
                if (backupFile != null)
                {
                    backupInfo.BackedUpFiles.Add(backupFile);
                    totalSize += backupFile.Size;
                    _patchLogger.LogInfo("Successfully backed up: {0} -> {1}", 
                        Path.GetFileName(sourcePath), 
                        Path.GetFileName(backupFile.BackupPath));
                }
                else
                {
                    _patchLogger.LogError(new Exception("Backup failed"), "Failed to backup file: " + sourcePath);
                    throw new IOException("Failed to backup file: " + sourcePath);
                }
            }

            backupInfo.TotalSize = totalSize;
            _patchLogger.LogInfo("Total backup size: {0:F2} MB ({1} bytes)", totalSize / 1024.0 / 1024.0, totalSize);

            // Verify backup integrity
            _patchLogger.LogInfo("Starting backup verification", Array.Empty<object>());
            backupInfo.IsVerified = await VerifyBackupAsync(backupInfo);
            if (backupInfo.IsVerified)
            {
                _patchLogger.LogValidation("Backup Integrity", backupLocation, true, "All files verified successfully");
            }
            else
            {
                _patchLogger.LogValidation("Backup Integrity", backupLocation, false, "Some files failed verification");
            }

            // Save backup manifest
            await SaveBackupManifestAsync(backupInfo);
            _patchLogger.LogInfo("Backup manifest saved", Array.Empty<object>());

            // Generate skipped backup files summary
            lock (_skippedBackupLock)
            {
                if (_skippedBackupFiles.Count > 0)
                {
                    _patchLogger.LogWarning("==== SKIPPED BACKUP FILES SUMMARY ====");
                    _patchLogger.LogWarning("Total files skipped during backup: {0}", _skippedBackupFiles.Count);
                    
                    foreach (var skippedFile in _skippedBackupFiles)
                    {
                        _patchLogger.LogWarning("  - {0}", skippedFile);
                    }

                    _patchLogger.LogWarning("Note: Skipped files (typically fonts) were not backed up. This is expected.", Array.Empty<object>());
                }
            }

            _logger.LogInformation("Backup created successfully: {Location}, Size: {Size:N0} bytes", backupLocation, totalSize);
            _patchLogger.LogInfo("==== BACKUP OPERATION COMPLETED ====");

            return backupInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create backup");
            _patchLogger.LogError(ex, "Backup operation failed");

            // Cleanup partial backup, only in a folder this call created
            try
            {
                if (createdBackupLocation && Directory.Exists(backupLocation))
                {
                    _patchLogger.LogInfo("Cleaning up partial backup directory: {0}", backupLocation);
                    Directory.Delete(backupLocation, true);
                    _patchLogger.LogInfo("Partial backup cleaned up successfully", Array.Empty<object>());
                }
            }
            catch (Exception cleanupEx)
            {
                _patchLogger.LogError(cleanupEx, "Failed to cleanup partial backup");
            }

            throw;
        }
    }

    /// <summary>
    /// Checks if exception is a file locked exception
    /// </summary>
    private bool IsFileLockedException(Exception ex)
    {
        // Only IOException and its subclasses are tested, by their HResult. Any other type, such
        // as UnauthorizedAccessException, returns false, so in the callers' exception filters it
        // falls through to the general catch.
        if (ex is IOException ioEx)
        {
            // The hex literals exceed int.MaxValue, so unchecked casts are needed to store them as
            // the negative int values that Exception.HResult reports.
            const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
            const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);
            return ioEx.HResult == ERROR_SHARING_VIOLATION || ioEx.HResult == ERROR_LOCK_VIOLATION;
        }
        return false;
    }

    /// <summary>
    /// Checks if a file is a font file that might be locked during backup operations
    /// </summary>
    private bool IsFontFile(string filePath)
    {
        // Both names are lower-cased with the invariant culture, so the tests ignore case.
        // Example: ...\Fonts\arial.TTF gives dirName fonts and fileName arial.ttf, which matches
        // on both counts. Only the immediate parent folder is examined, and any parent name
        // containing font counts, so every file in such a folder is treated as a font.
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        var dirName = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty).ToLowerInvariant();

        var isFontDirectory = dirName.Contains("font") || dirName.Contains("_font");
        var isFontExtension = new[] { ".ttf", ".otf", ".fon", ".ttc", ".woff", ".woff2", ".eot" }
            .Any(ext => fileName.EndsWith(ext));

        return isFontDirectory || isFontExtension;
    }

    /// <summary>
    /// Tracks a file that was skipped during backup operations (e.g., locked font files)
    /// </summary>
    private void TrackSkippedBackupFile(string filePath, string operation)
    {
        // Only the list add is locked; the warning is written outside the lock. The operation
        // label tells the log whether the skip came from a file backup, a directory backup or a
        // restore.
        lock (_skippedBackupLock)
        {
            _skippedBackupFiles.Add(filePath);
        }
        _patchLogger.LogWarning("WARNING: SKIPPED {0}: {1} - File locked by another process", operation, filePath);
    }

    /// <summary>
    /// Backs up a single file using complete file information for accurate identification
    /// </summary>
    private async Task<BackupFile?> BackupSingleFileAsync(BackupFileInfo fileInfo, string backupLocation)
    {
        // There are three outcomes: a full record with hash and size, a record with an empty
        // BackupPath when the file is locked and IsFontFile accepts it, and null for any other
        // failure. CreateBackupAsync turns null into an exception that aborts the whole backup.
        try
        {
            var diskFileInfo = new FileInfo(fileInfo.TargetPath);
            
            // Use manifest path for accurate backup directory structure
            var backupPath = Path.Combine(backupLocation, "files", fileInfo.ManifestPath);
            // Example: location D:\B and ManifestPath bin\app.dll give D:\B\files\bin\app.dll. The
            // backup therefore mirrors the manifest layout, and two entries with the same
            // ManifestPath write to the same copy.
            var backupDir = Path.GetDirectoryName(backupPath);

            // Ensure backup directory exists
            if (!string.IsNullOrEmpty(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            // Copy file to backup location
            File.Copy(fileInfo.TargetPath, backupPath, true);

            // Generate hash for verification
            var hash = await HashValidator.GenerateFileHashAsync(fileInfo.TargetPath);

            // Verify backup
            var backupHash = await HashValidator.GenerateFileHashAsync(backupPath);
            // The source is hashed after the copy and compared with the copy's hash, so a
            // truncated copy fails here, and so does a source that changed between copy and hash.
            // The source hash is kept for the later checks in VerifyBackupAsync and
            // RestoreBackupAsync.
            if (hash != backupHash)
            {
                _logger.LogError("Backup verification failed for: {Path}", fileInfo.TargetPath);
                return null;
            }

            var backupFile = new BackupFile
            {
                Module = fileInfo.Module,
                OriginalPath = fileInfo.TargetPath,
                BackupPath = backupPath,
                ManifestPath = fileInfo.ManifestPath,  // Store for accurate rollback
                Hash = hash,
                Size = diskFileInfo.Length,
                OperationType = fileInfo.OperationType
            };

            _logger.LogDebug("Backed up file: {Source} -> {Backup}", fileInfo.TargetPath, backupPath);
            _patchLogger.LogDebug("File backup completed: {0} -> {1} (Hash: {2}, Op: {3})", 
                Path.GetFileName(fileInfo.TargetPath), 
                Path.GetFileName(backupPath), 
                hash, 
                fileInfo.OperationType);
            return backupFile;
        }
        catch (Exception ex) when (IsFileLockedException(ex) && IsFontFile(fileInfo.TargetPath))
        {
            // Locked font files cannot be backed up
            TrackSkippedBackupFile(fileInfo.TargetPath, "BACKUP");
            
            // Return a BackupFile without a backup path so rollback knows to skip it
            return new BackupFile
            {
                Module = fileInfo.Module,
                OriginalPath = fileInfo.TargetPath,
                BackupPath = string.Empty,  // No backup file
                ManifestPath = fileInfo.ManifestPath,
                Hash = string.Empty,
                Size = 0,
                OperationType = fileInfo.OperationType
            };
        }
        catch (Exception ex)
        {
            // Reached by every failure the font filter rejects, including a locked file that is
            // not a font. The null return makes the caller throw.
            _logger.LogError(ex, "Failed to backup file: {Path}", fileInfo.TargetPath);
            _patchLogger.LogError(ex, "Failed to backup file: " + fileInfo.TargetPath);
            return null;
        }
    }

    /// <summary>
    /// Backs up a single file (kept for backward compatibility)
    /// </summary>
    private async Task<BackupFile?> BackupSingleFileAsync(string sourcePath, string targetPath, string backupLocation)
    {
        // Follows the same steps as the BackupFileInfo overload but has no locked-font case, so
        // any exception, a locked font included, yields null and aborts the backup.
        try
        {
            var fileInfo = new FileInfo(sourcePath);
            
            // Create a backup path that preserves some directory structure
            var backupPath = Path.Combine(backupLocation, "files", targetPath);
            var backupDir = Path.GetDirectoryName(backupPath);

            // Ensure backup directory exists
            if (!string.IsNullOrEmpty(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            // Copy file to backup location
            File.Copy(sourcePath, backupPath, true);

            // Generate hash for verification
            var hash = await HashValidator.GenerateFileHashAsync(sourcePath);

            // Verify backup
            var backupHash = await HashValidator.GenerateFileHashAsync(backupPath);
            if (hash != backupHash)
            {
                _logger.LogError("Backup verification failed for: {Path}", sourcePath);
                return null;
            }

            // Module is the first known module name found in targetPath, or Unknown. OperationType
            // is fixed at Modified, so restore always copies these entries back.
            var backupFile = new BackupFile
            {
                Module = ExtractModuleFromPath(targetPath),
                OriginalPath = sourcePath,
                BackupPath = backupPath,
                ManifestPath = targetPath,  // Legacy: use targetPath as manifestPath
                Hash = hash,
                Size = fileInfo.Length,
                OperationType = BackupOperationType.Modified
            };

            _logger.LogDebug("Backed up file: {Source} -> {Backup}", sourcePath, backupPath);
            _patchLogger.LogDebug("File backup completed: {0} -> {1} (Hash: {2})", 
                Path.GetFileName(sourcePath), 
                Path.GetFileName(backupPath), 
                hash);
            return backupFile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to backup file: {Path}", sourcePath);
            _patchLogger.LogError(ex, "Failed to backup file: " + sourcePath);
            return null;
        }
    }

    /// <summary>
    /// Creates a backup of all files in specified directories
    /// </summary>
    public async Task<BackupInfo> CreateDirectoryBackupAsync(
        Dictionary<string, string> directories,
        Guid patchId,
        string? backupLocation = null,
        string? moduleName = null)
    {
        // Keys are source folders and values are relative paths under the directories subfolder. A
        // missing source folder is logged and skipped with no records. moduleName, when given,
        // labels every file from every folder; otherwise each file's Module is guessed from its
        // relative path. Unlike the file backups, an existing location gets no warning.
        ArgumentNullException.ThrowIfNull(directories);

        _logger.LogInformation("Creating directory backup for {Count} directories", directories.Count);
        _patchLogger.LogInfo("==== DIRECTORY BACKUP OPERATION STARTED ====");
        _patchLogger.LogInfo("Directories to backup: {0}", directories.Count);

        lock (_skippedBackupLock)
        {
            _skippedBackupFiles.Clear();
        }

        // Generate backup location if not provided
        if (backupLocation == null)
        {
            backupLocation = GenerateDefaultBackupLocation();
        }

        _patchLogger.LogInfo("Backup location: {0}", backupLocation);

        // Create backup directory
        var createdBackupLocation = !Directory.Exists(backupLocation);
        if (createdBackupLocation)
        {
            Directory.CreateDirectory(backupLocation);
            _patchLogger.LogInfo("Created backup directory: {0}", backupLocation);
        }

        var backupInfo = new BackupInfo
        {
            PatchId = patchId,
            BackupLocation = backupLocation,
            Timestamp = DateTime.UtcNow
        };

        long totalSize = 0;

        try
        {
            // Backup each directory
            foreach (var (sourcePath, targetPath) in directories)
            {
                if (!Directory.Exists(sourcePath))
                {
                    _logger.LogWarning("Source directory not found, skipping backup: {Path}", sourcePath);
                    _patchLogger.LogWarning("Source directory not found, skipping backup: {0}", sourcePath);
                    continue;
                }

                // The returned records include zero-size entries for locked fonts, which stay in
                // BackedUpFiles but are left out of verification.
                var backupFiles = await BackupDirectoryAsync(sourcePath, targetPath, backupLocation, moduleName);
                foreach (var backupFile in backupFiles)
                {
                    backupInfo.BackedUpFiles.Add(backupFile);
                    totalSize += backupFile.Size;
                }

                _patchLogger.LogInfo("Successfully backed up directory: {0} ({1} files, Module: {2})", 
                    Path.GetFileName(sourcePath),
                    backupFiles.Count,
                    moduleName ?? "Unknown");
            }

            backupInfo.TotalSize = totalSize;
            _patchLogger.LogInfo("Total backup size: {0:F2} MB ({1} bytes)", totalSize / 1024.0 / 1024.0, totalSize);

            // Verify backup integrity
            backupInfo.IsVerified = await VerifyBackupAsync(backupInfo);
            if (backupInfo.IsVerified)
            {
                _patchLogger.LogValidation("Directory Backup Integrity", backupLocation, true, "All directories verified successfully");
            }
            else
            {
                _patchLogger.LogValidation("Directory Backup Integrity", backupLocation, false, "Some directories failed verification");
            }

            // Save backup manifest
            await SaveBackupManifestAsync(backupInfo);
            _patchLogger.LogInfo("Directory backup manifest saved", Array.Empty<object>());

            // Generate skipped backup files summary
            lock (_skippedBackupLock)
            {
                if (_skippedBackupFiles.Count > 0)
                {
                    _patchLogger.LogWarning("==== SKIPPED DIRECTORY BACKUP FILES SUMMARY ====");
                    _patchLogger.LogWarning("Total files skipped during directory backup: {0}", _skippedBackupFiles.Count);
                    
                    foreach (var skippedFile in _skippedBackupFiles)
                    {
                        _patchLogger.LogWarning("  - {0}", skippedFile);
                    }

                    _patchLogger.LogWarning("Note: Skipped files (typically fonts) were not backed up. This is expected.", Array.Empty<object>());
                }
            }

            _logger.LogInformation("Directory backup created successfully: {Location}, Size: {Size:N0} bytes", backupLocation, totalSize);
            _patchLogger.LogInfo("==== DIRECTORY BACKUP OPERATION COMPLETED ====");

            return backupInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create directory backup");
            _patchLogger.LogError(ex, "Directory backup operation failed");

            // Cleanup partial backup, only in a folder this call created
            try
            {
                if (createdBackupLocation && Directory.Exists(backupLocation))
                {
                    _patchLogger.LogInfo("Cleaning up partial backup directory: {0}", backupLocation);
                    Directory.Delete(backupLocation, true);
                    _patchLogger.LogInfo("Partial backup cleaned up successfully", Array.Empty<object>());
                }
            }
            catch (Exception cleanupEx)
            {
                _patchLogger.LogError(cleanupEx, "Failed to cleanup partial backup");
            }

            throw;
        }
    }

    /// <summary>
    /// Backs up all files in a directory recursively
    /// </summary>
    private async Task<List<BackupFile>> BackupDirectoryAsync(string sourcePath, string targetPath, string backupLocation, string? moduleName = null)
    {
        // Copies this folder's files into location\directories\targetPath, then recurses into each
        // subfolder with its name appended, so records come back depth-first. Example: targetPath
        // mods, subfolder a and file x.dat give ManifestPath mods\a\x.dat and a copy at
        // location\directories\mods\a\x.dat. Unlike BackupSingleFileAsync, the copy is not
        // compared here; the stored hash is the source's, and VerifyBackupAsync checks the copies
        // against it later.
        var backupFiles = new List<BackupFile>();
        var dirInfo = new DirectoryInfo(sourcePath);

        // Ensure backup directory structure exists
        var backupDir = Path.Combine(backupLocation, "directories", targetPath);
        // The folder is created even when the source has no files, so empty source folders still
        // appear in the backup tree.
        Directory.CreateDirectory(backupDir);

        foreach (var file in dirInfo.GetFiles())
        {
            try
            {
                var relativePath = Path.Combine(targetPath, file.Name);
                var backupFilePath = Path.Combine(backupLocation, "directories", relativePath);

                // Ensure subdirectories exist
                var backupFileDir = Path.GetDirectoryName(backupFilePath);
                if (!string.IsNullOrEmpty(backupFileDir))
                {
                    Directory.CreateDirectory(backupFileDir);
                }

                // Copy file to backup location
                File.Copy(file.FullName, backupFilePath, true);

                // Generate hash for verification
                var hash = await HashValidator.GenerateFileHashAsync(file.FullName);

                var backupFile = new BackupFile
                {
                    Module = moduleName ?? ExtractModuleFromPath(targetPath),
                    OriginalPath = file.FullName,
                    BackupPath = backupFilePath,
                    ManifestPath = relativePath,
                    Hash = hash,
                    Size = file.Length,
                    OperationType = BackupOperationType.Directory
                };

                backupFiles.Add(backupFile);
                _patchLogger.LogDebug("Backed up file from directory: {0} -> {1}", file.Name, Path.GetFileName(backupFilePath));
            }
            catch (Exception ex) when (IsFileLockedException(ex) && IsFontFile(file.FullName))
            {
                // Locked font files cannot be backed up; continue with other files in directory
                TrackSkippedBackupFile(file.FullName, "DIRECTORY BACKUP");

                // Return a BackupFile without a backup path so rollback knows to skip it
                backupFiles.Add(new BackupFile
                {
                    Module = moduleName ?? ExtractModuleFromPath(targetPath),
                    OriginalPath = file.FullName,
                    BackupPath = string.Empty,  // No backup file
                    ManifestPath = Path.Combine(targetPath, file.Name),
                    Hash = string.Empty,
                    Size = 0,
                    OperationType = BackupOperationType.Directory
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to backup file from directory: {Path}", file.FullName);
                _patchLogger.LogError(ex, "Failed to backup file from directory: " + file.FullName);
                // Rethrowing stops this walk and every enclosing recursive call.
                // CreateDirectoryBackupAsync's catch then deletes the backup folder if that call
                // created it.
                throw;
            }
        }

        // Recursively backup subdirectories
        foreach (var subDir in dirInfo.GetDirectories())
        {
            // Subfolders are handled after all files at this level, each with the same location
            // and moduleName.
            var subTargetPath = Path.Combine(targetPath, subDir.Name);
            var subFiles = await BackupDirectoryAsync(subDir.FullName, subTargetPath, backupLocation, moduleName);
            backupFiles.AddRange(subFiles);
        }

        return backupFiles;
    }

    /// <summary>
    /// Restores files from a directory backup
    /// </summary>
    public async Task<bool> RestoreDirectoryAsync(string backupDirPath, string targetDirPath)
    {
        // Replaces targetDirPath wholesale with the contents of backupDirPath. The target is
        // deleted only when the backup folder exists, so a missing backup leaves the current files
        // in place. In that case CopyDirectoryAsync still creates the target folder before
        // Directory.GetFiles throws, and the catch below returns false.
        try
        {
            _logger.LogInformation("Restoring directory from backup: {Backup} -> {Target}", backupDirPath, targetDirPath);

            // Remove existing directory if it exists, once the backup folder is known to be there
            if (Directory.Exists(targetDirPath) && Directory.Exists(backupDirPath))
            {
                // Deleting first means files present in the target but absent from the backup are
                // gone after the restore, not merged with it.
                Directory.Delete(targetDirPath, true);
                _patchLogger.LogInfo("Removed existing directory: {0}", targetDirPath);
            }

            // Ensure parent directory exists
            var parentDir = Path.GetDirectoryName(targetDirPath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // Copy backup files to target location
            if (!await CopyDirectoryAsync(backupDirPath, targetDirPath))
            {
                // False means at least one file failed for a reason other than a locked font; the
                // files that did copy remain in the target.
                return false;
            }

            _patchLogger.LogInfo("Successfully restored directory: {0}", targetDirPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore directory: {Path}", targetDirPath);
            _patchLogger.LogError(ex, "Failed to restore directory: " + targetDirPath);
            return false;
        }
    }

    /// <summary>
    /// Recursively copies a directory, skipping locked font files; false when another file failed
    /// </summary>
    private async Task<bool> CopyDirectoryAsync(string sourceDir, string targetDir)
    {
        // Only per-file copy errors are caught here. An error listing a folder propagates to
        // RestoreDirectoryAsync, which turns it into false.
        Directory.CreateDirectory(targetDir);
        var success = true;

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            try
            {
                var fileName = Path.GetFileName(file);
                var targetFile = Path.Combine(targetDir, fileName);
                // Overwrite is allowed; a failed file is logged and the rest are still copied.
                File.Copy(file, targetFile, true);
            }
            catch (Exception ex) when (IsFileLockedException(ex) && IsFontFile(file))
            {
                // Locked font files are skipped
                TrackSkippedBackupFile(file, "RESTORE");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to copy file during restore: {Path}", file);
                _patchLogger.LogError(ex, "Failed to copy file during restore: " + file);
                success = false;
            }
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(dir);
            var targetSubDir = Path.Combine(targetDir, dirName);
            // The non-short-circuit &= always runs the recursive call, so later subfolders are
            // still copied after a failure, and one failure anywhere in the tree makes the whole
            // result false.
            success &= await CopyDirectoryAsync(dir, targetSubDir);
        }

        return success;
    }

    /// <summary>
    /// Verifies backup integrity
    /// </summary>
    private async Task<bool> VerifyBackupAsync(BackupInfo backupInfo)
    {
        _logger.LogInformation("Verifying backup integrity");

        // Keyed by BackupPath, so two entries that resolve to the same backup file make
        // ToDictionary throw. That escapes to the caller's catch, which deletes the whole backup
        // directory when that call created it.
        var fileHashPairs = backupInfo.BackedUpFiles
            .Where(f => !string.IsNullOrEmpty(f.BackupPath))  // Skip files with no backup (skipped font files)
            .ToDictionary(f => f.BackupPath, f => f.Hash);

        // The count covers only entries that have a copy; Added records and locked fonts are not
        // included.
        _patchLogger.LogInfo("Verifying {0} backed up files", fileHashPairs.Count);

        var validationResults = await HashValidator.ValidateMultipleFilesAsync(fileHashPairs);
        // The backup passes only if every validation result is true; one mismatch marks the whole
        // backup as unverified.
        var allValid = validationResults.Values.All(isFileValid => isFileValid);

        if (!allValid)
        {
            // The keys are backup paths, so the log names the stored copy that failed rather than
            // the original file.
            var failedFiles = validationResults.Where(r => !r.Value).Select(r => r.Key);
            _logger.LogError("Backup verification failed for files: {Files}", string.Join(", ", failedFiles));
            
            foreach (var failedFile in failedFiles)
            {
                _patchLogger.LogValidation("File Hash", failedFile, false, "Hash mismatch in backup");
            }
        }
        else
        {
            _logger.LogInformation("Backup verification successful");
            _patchLogger.LogInfo("All {0} backup files verified successfully", fileHashPairs.Count);
        }

        return allValid;
    }

    /// <summary>
    /// Saves backup manifest to disk
    /// </summary>
    public async Task SaveBackupManifestAsync(BackupInfo backupInfo)
    {
        // The manifest always sits at BackupLocation\backup-manifest.json, the name
        // LoadBackupManifestAsync looks for. An existing file is overwritten, and a missing folder
        // makes File.WriteAllTextAsync throw to the caller, because nothing here catches it.
        var manifestPath = Path.Combine(backupInfo.BackupLocation, "backup-manifest.json");
        var json = JsonSerializer.Serialize(backupInfo, _jsonOptions);
        await File.WriteAllTextAsync(manifestPath, json);

        _logger.LogDebug("Backup manifest saved: {Path}", manifestPath);
    }

    /// <summary>
    /// Loads backup manifest from disk
    /// </summary>
    public async Task<BackupInfo?> LoadBackupManifestAsync(string backupLocation)
    {
        // Only a null argument throws. A missing file, any read or parse error (logged) and JSON
        // text that is the literal null all return null.
        ArgumentNullException.ThrowIfNull(backupLocation);

        try
        {
            var manifestPath = Path.Combine(backupLocation, "backup-manifest.json");
            if (!File.Exists(manifestPath))
            {
                _logger.LogWarning("Backup manifest not found: {Path}", manifestPath);
                return null;
            }

            var json = await File.ReadAllTextAsync(manifestPath);
            var backupInfo = JsonSerializer.Deserialize<BackupInfo>(json, _jsonOptions);

            if (backupInfo != null)
            {
                _logger.LogInformation("Backup manifest loaded: {Id}", backupInfo.BackupId);
            }

            return backupInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load backup manifest from {Location}", backupLocation);
            return null;
        }
    }

    /// <summary>
    /// Restores files from backup
    /// </summary>
    public async Task<bool> RestoreBackupAsync(BackupInfo backupInfo, List<string>? modulesToRestore = null)
    {
        // Entries are handled in order, each in its own try, so one failure only marks the run
        // false. For each entry, font paths are skipped first, then Added entries are deleted, and
        // the rest are copied back after existence and hash checks. Skipped fonts and Added files
        // that are already gone do not make the result false.
        ArgumentNullException.ThrowIfNull(backupInfo);

        _logger.LogInformation("Restoring backup: {Id}", backupInfo.BackupId);
        _patchLogger.LogInfo("==== BACKUP RESTORE STARTED ====");

        // A null list restores every entry. Otherwise only entries whose Module equals a listed
        // name are kept, using default string equality, which is case-sensitive: a list of Core
        // keeps Module Core but not core. The filter applies to Added deletions too.
        var filesToRestore = modulesToRestore == null
            ? backupInfo.BackedUpFiles
            : backupInfo.BackedUpFiles.Where(f => modulesToRestore.Contains(f.Module)).ToList();

        if (modulesToRestore != null && modulesToRestore.Count > 0)
        {
            _patchLogger.LogInfo("Selective restore: Rolling back {0} specific modules: {1}", 
                modulesToRestore.Count, string.Join(", ", modulesToRestore));
            _patchLogger.LogInfo("Files to restore: {0}/{1}", filesToRestore.Count, backupInfo.BackedUpFiles.Count);
        }
        else
        {
            _patchLogger.LogInfo("Full restore: Rolling back ALL modules", Array.Empty<object>());
            _patchLogger.LogInfo("Files to restore: {0}", filesToRestore.Count);
        }

        _patchLogger.LogInfo("Backup location: {0}", backupInfo.BackupLocation);

        var success = true;
        int restoredCount = 0;
        int skippedFontCount = 0;
        
        foreach (var backupFile in filesToRestore)
        {
            try
            {
                // Skip font files during restore
                if (IsFontFile(backupFile.OriginalPath))
                {
                    // This test runs before the Added check, so a path that looks like a font is
                    // neither restored nor deleted, whether or not it was locked during backup.
                    _patchLogger.LogInfo("Skipping font file during restore (system-protected): {0}", 
                        Path.GetFileName(backupFile.OriginalPath));
                    skippedFontCount++;
                    continue;
                }

                // Handle "Added" operations - delete the file instead of restoring from backup
                if (backupFile.OperationType == BackupOperationType.Added)
                {
                    _patchLogger.LogDebug("Processing added file for rollback: {0}", backupFile.OriginalPath);
                    
                    // Deleting undoes the update's creation of the file and counts toward
                    // restoredCount like a copy. A file that is already gone only produces a
                    // warning.
                    if (File.Exists(backupFile.OriginalPath))
                    {
                        File.Delete(backupFile.OriginalPath);
                        restoredCount++;
                        _patchLogger.LogInfo("Deleted added file during rollback: {0} (Module: {1})", 
                            backupFile.OriginalPath, backupFile.Module);
                        _logger.LogDebug("Deleted added file: {Path}", backupFile.OriginalPath);
                    }
                    else
                    {
                        _patchLogger.LogWarning("Added file not found for deletion: {0}", backupFile.OriginalPath);
                    }
                    continue;
                }

                if (backupFile.OperationType == BackupOperationType.Directory)
                {
                    _patchLogger.LogDebug("Restoring directory file: {0} -> {1}", 
                        Path.GetFileName(backupFile.BackupPath), backupFile.OriginalPath);
                }
                else
                {
                    _patchLogger.LogDebug("Restoring file: {0} -> {1} (Op: {2}, Module: {3})", 
                        Path.GetFileName(backupFile.BackupPath), 
                        backupFile.OriginalPath, 
                        backupFile.OperationType,
                        backupFile.Module);
                }

                // Verify backup file exists
                if (string.IsNullOrEmpty(backupFile.BackupPath) || !File.Exists(backupFile.BackupPath))
                {
                    // An entry with no stored copy, or whose copy has since been removed from the
                    // backup folder, cannot be restored and marks the run failed.
                    _logger.LogWarning("Backup file not found: {Path}", backupFile.BackupPath);
                    _patchLogger.LogError(new FileNotFoundException(), "Backup file not found: " + backupFile.BackupPath);
                    success = false;
                    continue;
                }

                // Verify backup file integrity
                if (!string.IsNullOrEmpty(backupFile.Hash))
                {
                    // The copy is re-hashed at restore time because the backup folder can change
                    // after creation; entries with an empty Hash skip this check.
                    var backupHashValid = await HashValidator.ValidateFileHashAsync(backupFile.BackupPath, backupFile.Hash);
                    if (!backupHashValid)
                    {
                        _logger.LogError("Backup file integrity check failed: {Path}", backupFile.BackupPath);
                        _patchLogger.LogValidation("Backup File Hash", backupFile.BackupPath, false, "Hash validation failed during restore");
                        success = false;
                        continue;
                    }
                    _patchLogger.LogValidation("Backup File Hash", backupFile.BackupPath, true, "Hash verified for restore");
                }

                // Ensure target directory exists
                var targetDir = Path.GetDirectoryName(backupFile.OriginalPath);
                // Recreates folders removed since the backup so the copy below has a destination.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                    _patchLogger.LogDebug("Created target directory: {0}", targetDir);
                }

                // Restore file
                File.Copy(backupFile.BackupPath, backupFile.OriginalPath, true);
                
                // The copy above overwrites whatever the update left at OriginalPath.
                restoredCount++;
                
                // The size is read after the copy, so the log shows the restored file's length.
                var fileInfo = new FileInfo(backupFile.OriginalPath);
                _patchLogger.LogInfo("Restored: {0} (Size: {1} bytes, Module: {2})", 
                    backupFile.OriginalPath, 
                    fileInfo.Length,
                    backupFile.Module);

                _logger.LogDebug("Restored file: {Backup} -> {Original}", backupFile.BackupPath, backupFile.OriginalPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restore file: {Path}", backupFile.BackupPath ?? backupFile.OriginalPath);
                _patchLogger.LogError(ex, "Failed to restore file: " + (backupFile.BackupPath ?? backupFile.OriginalPath));
                success = false;
            }
        }

        // The total is the filtered count, and restoredCount includes deleted Added files; skipped
        // fonts, failed entries and Added files not found make up the difference.
        _logger.LogInformation("Backup restore completed: {Restored}/{Total} files restored, {Skipped} font files skipped", 
            restoredCount, filesToRestore.Count, skippedFontCount);
        _patchLogger.LogInfo("==== BACKUP RESTORE COMPLETED ====");
        _patchLogger.LogInfo("Restore summary: {0}/{1} files restored successfully, {2} font files skipped (system-protected)", 
            restoredCount, filesToRestore.Count, skippedFontCount);
        
        if (skippedFontCount > 0)
        {
            _patchLogger.LogInfo("Note: Skipped font files are typically locked by Windows and do not affect rollback success.", Array.Empty<object>());
        }
        
        if (modulesToRestore != null && modulesToRestore.Count > 0)
        {
            _patchLogger.LogInfo("Modules restored: {0}", string.Join(", ", modulesToRestore));
        }
        
        _patchLogger.LogInfo("Restore success: {0}", success);

        return success;
    }

    /// <summary>
    /// Generates a default backup location
    /// </summary>
    private static string GenerateDefaultBackupLocation()
    {
        // The folder sits under the machine-wide application data folder and is named Patch_
        // followed by the local date as year, month and day, an underscore, then hour, minute and
        // second.
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VelriroPatchManager", "Backups");
        var backupName = $"Patch_{DateTime.Now:yyyyMMdd_HHmmss}";
        return Path.Combine(baseDir, backupName);
    }

    /// <summary>
    /// Extracts module name from file path
    /// </summary>
    private static string ExtractModuleFromPath(string path)
    {
        // Returns the first name in Constants.Modules.All, in that collection's order, that
        // appears anywhere in the path regardless of case. When several names appear, the
        // collection's order decides; when none does, the result is Unknown.
        var modules = Constants.Modules.All;
        foreach (var module in modules)
        {
            if (path.Contains(module, StringComparison.OrdinalIgnoreCase))
            {
                return module;
            }
        }
        return "Unknown";
    }

    /// <summary>
    /// Gets available disk space for backup
    /// </summary>
    public static long GetAvailableSpace(string path)
    {
        // Uses the drive of the path's root. Any failure returns 0 instead of throwing, so a
        // caller comparing against a required size sees no free space.
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(path) ?? path);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Estimates required backup size
    /// </summary>
    public static long EstimateBackupSize(IEnumerable<string> filePaths)
    {
        // Sums the current sizes of files that exist. Missing or unreadable files add nothing, and
        // a repeated path is counted each time it appears. Example: files of 100 and 200 bytes
        // plus one missing path give 300.
        long totalSize = 0;
        foreach (var filePath in filePaths)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    totalSize += new FileInfo(filePath).Length;
                }
            }
            catch
            {
                // Ignore files that can't be accessed
            }
        }
        return totalSize;
    }
}
