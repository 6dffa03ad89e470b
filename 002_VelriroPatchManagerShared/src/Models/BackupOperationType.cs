namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Describes the type of filesystem operation that was recorded
/// in a backup manifest.
/// </summary>
public enum BackupOperationType
{
    /// <summary>The file already existed and the patch replaced it.</summary>
    Modified,

    /// <summary>The file existed before the patch and was removed by it.</summary>
    Deleted,

    /// <summary>The file did NOT exist before the patch and was created by it.</summary>
    Added,

    /// <summary>The recorded path is a directory, not a file.</summary>
    Directory
}
