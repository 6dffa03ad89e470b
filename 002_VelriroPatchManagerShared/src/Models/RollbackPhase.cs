namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents the state machine phases for the rollback process
/// </summary>
public enum RollbackPhase
{
    /// <summary>
    /// Initial state, rollback has not started
    /// </summary>
    NotStarted,
    
    /// <summary>
    /// Preparing for rollback (acquiring locks, stopping services)
    /// </summary>
    Prepare,
    
    /// <summary>
    /// Creating snapshot of current state before rollback
    /// </summary>
    Snapshot,
    
    /// <summary>
    /// Executing the actual rollback operations
    /// </summary>
    Execute,
    
    /// <summary>
    /// Committing changes after successful rollback
    /// </summary>
    Commit,
    
    /// <summary>
    /// Rolling back changes after failed rollback attempt
    /// </summary>
    Revert,
    
    /// <summary>
    /// Rollback completed successfully
    /// </summary>
    Complete
}
