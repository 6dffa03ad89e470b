namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Patch severity levels
/// </summary>
public enum PatchSeverity
{
    /// <summary>
    /// Low severity - minor fixes, no update needed
    /// </summary>
    Low,
    
    /// <summary>
    /// Medium severity - improvements users may want, update maybe needed
    /// </summary>
    Medium,
    
    /// <summary>
    /// High severity - bug fix that affects a lot of users, update needed
    /// </summary>
    High,
    
    /// <summary>
    /// Critical severity - update critical to security and application functions, update needed
    /// </summary>
    Critical
}
