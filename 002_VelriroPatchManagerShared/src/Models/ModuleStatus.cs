namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents the status of a patched module
/// </summary>
public enum ModuleStatus
{
    /// <summary>
    /// Module was successfully patched
    /// </summary>
    PatchedSuccessfully,
    
    /// <summary>
    /// Module patching failed
    /// </summary>
    PatchFailed,
    
    /// <summary>
    /// Module was successfully rolled back
    /// </summary>
    RolledBackSuccessfully,
    
    /// <summary>
    /// Module rollback completed with warnings (some files might be missing)
    /// </summary>
    RolledBackWithWarning,
    
    /// <summary>
    /// Module rollback failed
    /// </summary>
    RollbackFailed,
    
    /// <summary>
    /// Module was skipped (e.g., not present or incompatible version)
    /// </summary>
    Skipped
}
