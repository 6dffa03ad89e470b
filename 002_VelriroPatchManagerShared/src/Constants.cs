/*
 * Holds the patch manager's shared constants, grouped into nested static classes: module
 * identifiers, error codes, UI messages, file and directory names, registry locations and security
 * limits. Everything here is either a const or a static readonly array, so none of it needs
 * initializing before use. Several message and path strings are composite format strings with a
 * {0} placeholder that a caller fills through string.Format or interpolation. Two arrays derive
 * their contents from the module constants, and the uninstall registry path repeats the GUID
 * literal, so those values have to be edited together.
 */
using System;

namespace Velriro.PatchManager.Shared;

/// <summary>
/// Application-wide constants
/// </summary>
public static class Constants
{
    /// <summary>
    /// Application constants
    /// </summary>
    public const string ApplicationName = "Velriro Forensic Tools Patch Manager";
    public const string ApplicationVersion = "1.0.0";
    public const string CompanyName = "Velriro Inc";

    /// <summary>
    /// Supported modules
    /// </summary>
    public static class Modules
    {
        public const string FTK = "FTK";
        public const string VelriroConnector = "VelriroConnector";
        public const string DPM = "DPM";
        public const string EP = "EP";
        public const string DesktopViewer = "DesktopViewer";
        public const string FTKPlus = "FTKPlus";
        public const string SS = "SS";

        /// <summary>
        /// Lists each of the seven module constants exactly once. A newly added module constant is
        /// absent from All until it is also written here.
        /// </summary>
        public static readonly string[] All = { FTK, VelriroConnector, DPM, EP, DesktopViewer, FTKPlus, SS };

        /// <summary>
        /// Modules treated as outside-x64 installs: FTK, FTKPlus, and DesktopViewer.
        /// </summary>
        public static readonly string[] OutsideX64Modules = { FTK, DesktopViewer, FTKPlus };
    }

    /// <summary>
    /// Error codes
    /// </summary>
    public static class ErrorCodes
    {
        public const string GeneralError = "GENERAL_ERROR";
        public const string ModuleNotFound = "MODULE_NOT_FOUND";
        public const string VersionIncompatible = "VERSION_INCOMPATIBLE";
        public const string ServiceControlFailed = "SERVICE_CONTROL_FAILED";
        public const string ProcessTerminationFailed = "PROCESS_TERMINATION_FAILED";
        public const string FileAccessDenied = "FILE_ACCESS_DENIED";
        public const string BackupFailed = "BACKUP_FAILED";
        public const string HashValidationFailed = "HASH_VALIDATION_FAILED";
        public const string PatchApplicationFailed = "PATCH_APPLICATION_FAILED";
        public const string RollbackFailed = "ROLLBACK_FAILED";
        public const string ConfigurationInvalid = "CONFIGURATION_INVALID";
        public const string SignatureInvalid = "SIGNATURE_INVALID";
        public const string InsufficientPermissions = "INSUFFICIENT_PERMISSIONS";
        public const string DiskSpaceInsufficient = "DISK_SPACE_INSUFFICIENT";
    }

    /// <summary>
    /// UI Messages
    /// </summary>
    public static class Messages
    {
        public const string LicenseAgreementTitle = "License Agreement";
        public const string LicenseAgreementText = "By using this software, you agree to the terms and conditions...";
        public const string DetectingModules = "Detecting installed Velriro Forensic Tools modules...";
        /// <summary>
        /// Takes one format argument in {0}, which string.Format inserts before the trailing
        /// ellipsis.
        /// </summary>
        public const string ApplyingPatch = "Applying patch to {0}...";
        public const string PatchSuccessful = "Patch applied successfully!";
        public const string PatchFailed = "Patch application failed. Please check the logs.";
        public const string RollbackSuccessful = "Rollback completed successfully!";
        public const string RollbackFailed = "Rollback failed. See log for details.";
        public const string InsufficientPermissions = "This application requires administrator privileges.";
        public const string BackupInProgress = "Creating backup...";
        public const string ServiceStopping = "Stopping {0} service...";
        public const string ServiceStarting = "Starting {0} service...";
        /// <summary>
        /// Takes the service name as {0}. Like the start-failure message below, it is worded as one
        /// half of a retry-or-proceed choice.
        /// </summary>
        public const string ServiceStopFailed = "Failed to stop service '{0}'. Please stop the service manually or proceed to continue patch installation.";
        public const string ServiceStartFailed = "Failed to start service '{0}'. The patch files have been updated, but the service needs to be started manually.";
        public const string ServiceOperationRetry = "Retry the service operation after fixing the issue, or proceed to continue without the service operation.";
    }

    /// <summary>
    /// Paths and directories
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Formatting a DateTime with this gives "Patch_", then eight year-month-day digits, an
        /// underscore and six 24-hour time digits. Folder names built this way sort chronologically
        /// when sorted as plain strings.
        /// </summary>
        public const string BackupDirectoryFormat = "Patch_{0:yyyyMMdd_HHmmss}";
        /// <summary>
        /// A verbatim string, so each single backslash is literal. It is an absolute Windows path
        /// with a fixed drive.
        /// </summary>
        public const string DefaultBackupRoot = @"C:\Velriro\Backups";
        /// <summary>
        /// Has no drive or root, so it only becomes a usable location after it is combined with a
        /// base directory.
        /// </summary>
        public const string LogDirectory = @"VelriroPatchManager\Logs";
        public const string RollbackManifestFile = "rollback.json";
        public const string PatchConfigFile = "patch-config.json";
        public const string PatchManifestFile = "patch-manifest.xml";
    }

    /// <summary>
    /// Registry paths
    /// </summary>
    public static class Registry
    {
        public const string BasePath = @"SOFTWARE\Velriro";
        /// <summary>
        /// WOW6432Node is the registry view where 32-bit applications' keys appear on 64-bit
        /// Windows, so this key is the 32-bit counterpart of BasePath.
        /// </summary>
        public const string BasePath32 = @"SOFTWARE\WOW6432Node\Velriro";
        public const string InstallDirValue = "InstallDir";
        public const string VersionValue = "Version";
        public const string ProductNameValue = "ProductName";

        // Uninstall-based detection paths
        public const string UninstallBasePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// InstallLocation and DisplayVersion are the standard value names that Windows uninstall
        /// entries use for the install folder and the displayed version.
        /// </summary>
        public const string InstallLocationValue = "InstallLocation";
        public const string DisplayVersionValue = "DisplayVersion";

        // OutsideX64 uninstall GUID
        public const string OutsideX64UninstallGuid = "{54563689-55C2-4FD6-B0F5-2409047D6D91}";
        /// <summary>
        /// Equals UninstallBasePath plus a backslash plus OutsideX64UninstallGuid, but written as a
        /// literal. Changing the GUID or the base path means changing this string too.
        /// </summary>
        public const string OutsideX64UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{54563689-55C2-4FD6-B0F5-2409047D6D91}";
    }

    /// <summary>
    /// Security constants
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// Names the SHA-256 algorithm, which produces 32-byte digests.
        /// </summary>
        public const string HashAlgorithm = "SHA256";
        public const string CodeSigningThumbprint = "";
        /// <summary>
        /// Evaluates to 524,288,000 bytes. The L suffix makes the whole product a long, so it
        /// compares directly with long file lengths.
        /// </summary>
        public const long MaxPatchFileSize = 500L * 1024 * 1024; // 500MB max
    }
}
