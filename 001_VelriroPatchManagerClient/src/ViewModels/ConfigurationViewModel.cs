/*
 * Backs the configuration step: it holds a backup folder path, checks that the folder's drive
 * exists, is ready and writable, reads free space, and turns the result into IsValidConfiguration
 * and a message for the view. Setting BackupPath, whether from the constructor, the view or the
 * folder picker, runs UpdateDiskSpaceInfo. That method fills AvailableDiskSpace and
 * EstimatedBackupSize and then hands off to ValidateConfiguration for the space rules. Early
 * failures in UpdateDiskSpaceInfo set the invalid state and message themselves and skip
 * ValidateConfiguration. Sizes reach the view through FormatBytes via the two text properties.
 */
using System;
using System.IO;
using System.Reactive;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ReactiveUI;
using Velriro.PatchManager.Client.Core;
using Avalonia.Controls;

namespace Velriro.PatchManager.Client.ViewModels
{
    /// <summary>
    /// ViewModel for the configuration step
    /// </summary>
    public class ConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Target backup folder; each value set by this class ends in its own Patch_ subfolder
        /// stamped with local time in yyyyMMdd_HHmmss form.
        /// </summary>
        private string _backupPath;
        private long _estimatedBackupSize;
        private long _availableDiskSpace;
        private bool _createBackup = true;
        private bool _isValidConfiguration = true;
        /// <summary>
        /// Overwritten during construction, because the constructor runs UpdateDiskSpaceInfo, which
        /// sets a failure message on every failing path or, via ValidateConfiguration, an empty
        /// string on success.
        /// </summary>
        private string _configurationMessage = "Configuration is ready. Click Next to begin patch application.";

        public ConfigurationViewModel()
        {
            // Initialize with default backup path
            var defaultBackupDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "VelriroPatchManager", "Backups");
            var timestamp = $"Patch_{DateTime.Now:yyyyMMdd_HHmmss}";
            // The field is written directly rather than through BackupPath, so no disk check runs
            // until the explicit UpdateDiskSpaceInfo call below.
            _backupPath = Path.Combine(defaultBackupDir, timestamp);

            BrowseBackupCommand = ReactiveCommand.Create(BrowseBackupLocation);
            
            // Initialize with disk space info
            UpdateDiskSpaceInfo();
        }

        /// <summary>
        /// Whether to create a backup before applying the patch
        /// </summary>
        public bool CreateBackup
        {
            get => _createBackup;
            set
            {
                this.RaiseAndSetIfChanged(ref _createBackup, value);
                // ValidateConfiguration does not read this flag, so this call only refreshes the
                // existing path and space checks.
                ValidateConfiguration();
            }
        }

        /// <summary>
        /// Backup directory path
        /// </summary>
        public string BackupPath
        {
            get => _backupPath;
            set
            {
                this.RaiseAndSetIfChanged(ref _backupPath, value);
                // Every assignment, even an unchanged one, reruns the whole drive check, which may
                // create the parent folder on disk.
                UpdateDiskSpaceInfo();
            }
        }

        /// <summary>
        /// Estimated backup size in bytes
        /// </summary>
        public long EstimatedBackupSize
        {
            get => _estimatedBackupSize;
            set
            {
                this.RaiseAndSetIfChanged(ref _estimatedBackupSize, value);
                // The text property is computed, so its change must be announced here for bound
                // labels to refresh.
                this.RaisePropertyChanged(nameof(EstimatedBackupSizeText));
            }
        }

        /// <summary>
        /// Formatted estimated backup size
        /// </summary>
        public string EstimatedBackupSizeText => FormatBytes(EstimatedBackupSize);

        /// <summary>
        /// Available disk space in bytes
        /// </summary>
        public long AvailableDiskSpace
        {
            get => _availableDiskSpace;
            set
            {
                this.RaiseAndSetIfChanged(ref _availableDiskSpace, value);
                this.RaisePropertyChanged(nameof(AvailableDiskSpaceText));
            }
        }

        /// <summary>
        /// Formatted available disk space
        /// </summary>
        public string AvailableDiskSpaceText => FormatBytes(AvailableDiskSpace);

        /// <summary>
        /// Whether the configuration is valid
        /// </summary>
        public bool IsValidConfiguration
        {
            get => _isValidConfiguration;
            set => this.RaiseAndSetIfChanged(ref _isValidConfiguration, value);
        }

        /// <summary>
        /// Configuration validation message
        /// </summary>
        public string ConfigurationMessage
        {
            get => _configurationMessage;
            set => this.RaiseAndSetIfChanged(ref _configurationMessage, value);
        }

        public ReactiveCommand<Unit, Unit> BrowseBackupCommand { get; }

        /// <summary>
        /// Bound through BrowseBackupCommand. Being async void, the command counts as finished once
        /// the picker is awaited, and later exceptions could not reach the command, so everything
        /// is caught here and the dialog is simply abandoned.
        /// </summary>
        private async void BrowseBackupLocation()
        {
            try
            {
                // Get the main window from the application lifetime
                var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                
                // Null when the app is not running with a classic desktop lifetime; the command
                // then does nothing.
                if (mainWindow != null)
                {
                    // Use the new Avalonia 11 API - OpenFolderPickerAsync
                    var folderOptions = new FolderPickerOpenOptions
                    {
                        Title = "Select Backup Location",
                        AllowMultiple = false
                    };
                    
                    var folders = await mainWindow.StorageProvider.OpenFolderPickerAsync(folderOptions);
                    
                    if (folders.Count > 0)
                    {
                        var selectedFolder = folders[0];
                        var path = selectedFolder.TryGetLocalPath();
                        // TryGetLocalPath returns null for folders with no local file-system path;
                        // those picks are ignored.
                        if (path != null)
                        {
                            var timestamp = $"Patch_{DateTime.Now:yyyyMMdd_HHmmss}";
                            // A fresh timestamped subfolder is placed under the chosen folder, and
                            // the setter triggers the full drive and space check.
                            BackupPath = Path.Combine(path, timestamp);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore dialog errors
            }
        }

        /// <summary>
        /// Checks BackupPath in order: blank, path root, drive object, drive readiness,
        /// parent-folder creation, then free space. Each failure zeroes AvailableDiskSpace, marks
        /// the configuration invalid with its own message and returns. Only a path that passes
        /// every step reaches ValidateConfiguration with real numbers, and anything the inner
        /// handlers miss ends in the outer catch.
        /// </summary>
        private void UpdateDiskSpaceInfo()
        {
            try
            {
                // A blank path is left to ValidateConfiguration, which reports that a location is
                // required.
                if (string.IsNullOrWhiteSpace(BackupPath))
                {
                    AvailableDiskSpace = 0;
                    ValidateConfiguration();
                    return;
                }

                // Safely get the root directory, handling invalid drive letters
                string rootPath = null;
                try
                {
                    rootPath = Path.GetPathRoot(BackupPath);
                }
                catch
                {
                    // Invalid path format (e.g., "y:" without valid directory)
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = "Invalid backup path. Please enter a valid path with drive letter.";
                    return;
                }

                // A relative path such as Backups\x has an empty root, so it is rejected here.
                if (string.IsNullOrWhiteSpace(rootPath))
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = "Invalid backup path. Please enter a valid path with drive letter.";
                    return;
                }

                // Validate that the drive exists and is accessible
                DriveInfo driveInfo;
                try
                {
                    driveInfo = new DriveInfo(rootPath);
                }
                catch
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = "Invalid backup path. Please enter a valid path with drive letter.";
                    return;
                }

                // IsReady is false for a drive that exists but cannot be read, such as one with no
                // media.
                if (!driveInfo.IsReady)
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = $"Drive '{rootPath}' is not available. Please select a different drive.";
                    return;
                }

                // Try to create the directory if it doesn't exist (to validate path permissions)
                try
                {
                    // Only the parent folder is created, not the timestamped leaf; a successful
                    // create shows the location is writable and leaves that folder on disk.
                    var parentDir = Path.GetDirectoryName(BackupPath);
                    if (!string.IsNullOrWhiteSpace(parentDir) && !Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = "Access denied to the specified backup location. Please select a different location.";
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = $"Invalid backup path. Please verify the path and try again.";
                    return;
                }
                catch (IOException ioEx)
                {
                    AvailableDiskSpace = 0;
                    IsValidConfiguration = false;
                    ConfigurationMessage = $"Cannot access backup location: {ioEx.Message}";
                    return;
                }

                AvailableDiskSpace = BackupManager.GetAvailableSpace(BackupPath);
                
                // Estimate backup size (this would typically be calculated during file validation)
                // For now, use a default estimate based on typical patch sizes
                EstimatedBackupSize = 52428800; // 50MB default estimate
                
                ValidateConfiguration();
            }
            catch (Exception ex)
            {
                AvailableDiskSpace = 0;
                IsValidConfiguration = false;
                ConfigurationMessage = $"Error validating backup location: {ex.Message}";
            }
        }

        /// <summary>
        /// Applies the space rules in order and stops at the first failure. With the fixed 50 MB
        /// estimate, twice the backup is 100 MB, below the 1 GB floor, so the second rule can only
        /// fail once EstimatedBackupSize exceeds 512 MB.
        /// </summary>
        private void ValidateConfiguration()
        {
            if (string.IsNullOrWhiteSpace(BackupPath))
            {
                IsValidConfiguration = false;
                ConfigurationMessage = "Backup location is required. Please specify a valid backup path.";
                return;
            }

            // Check minimum disk space requirements
            const long minRequiredSpace = 1024 * 1024 * 1024; // 1 GB minimum
            // 1024 * 1024 * 1024 is 1,073,741,824 bytes; a zero AvailableDiskSpace always fails
            // here.
            if (AvailableDiskSpace < minRequiredSpace)
            {
                IsValidConfiguration = false;
                ConfigurationMessage = $"Insufficient disk space. At least 1 GB free space is required. Available: {FormatBytes(AvailableDiskSpace)}";
                return;
            }

            // Check if we have enough space for the backup
            if (AvailableDiskSpace < EstimatedBackupSize * 2) // Require at least 2x the backup size
            {
                IsValidConfiguration = false;
                ConfigurationMessage = $"Insufficient disk space. Required: {FormatBytes(EstimatedBackupSize * 2)}, Available: {FormatBytes(AvailableDiskSpace)}";
                return;
            }

            // Configuration is valid
            IsValidConfiguration = true;
            // An empty message signals success and replaces the ready text set at construction.
            ConfigurationMessage = "";
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or TB is reached, then prints one decimal
        /// using the current culture. For example, 1536 gives 1.5 KB, 52428800 gives 50.0 MB and 0
        /// gives 0.0 B; negative values never divide, so they print in B.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblBytes = bytes;

            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }

            return $"{dblBytes:N1} {suffix[i]}";
        }
    }
}
