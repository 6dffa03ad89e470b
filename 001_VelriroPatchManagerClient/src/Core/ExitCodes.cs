namespace Velriro.PatchManager.Client.Core;

/// <summary>
/// Standardized exit codes for the patch manager client.
/// These codes are returned with process exit to indicate the result of patch operations.
/// </summary>
public static class ExitCodes
{
    /// <summary>
    /// Patch installation completed successfully (all modules patched)
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// General failure (unhandled exception, generic error)
    /// </summary>
    public const int GeneralFailure = 1;

    /// <summary>
    /// Invalid command line arguments
    /// </summary>
    public const int InvalidArguments = 2;

    /// <summary>
    /// Patch validation failed (invalid signature, corrupted patch bundle)
    /// </summary>
    public const int PatchValidationFailed = 3;

    /// <summary>
    /// Module detection failed or no compatible modules found
    /// </summary>
    public const int ModuleDetectionFailed = 4;

    /// <summary>
    /// Backup operation failed
    /// </summary>
    public const int BackupFailed = 5;

    /// <summary>
    /// Patch application failed (critical file replacement error)
    /// </summary>
    public const int PatchApplicationFailed = 6;

    /// <summary>
    /// Service control operation failed (stop/start failed)
    /// </summary>
    public const int ServiceControlFailed = 7;

    /// <summary>
    /// Insufficient permissions (administrator rights required)
    /// </summary>
    public const int InsufficientPermissions = 8;

    /// <summary>
    /// Operation cancelled by user
    /// </summary>
    public const int Cancelled = 9;

    /// <summary>
    /// Insufficient disk space for backup or operation
    /// </summary>
    public const int InsufficientDiskSpace = 10;

    /// <summary>
    /// Rollback operation failed
    /// </summary>
    public const int RollbackFailed = 11;
}
