namespace Velriro.PatchManager.Client.ViewModels;

/// <summary>
/// Represents the type of operation being performed for an individual module step.
/// </summary>
public enum ModuleStepType
{
    /// <summary>
    /// Stopping the module's Windows service.
    /// </summary>
    StopService,

    /// <summary>
    /// Applying patch files to the module.
    /// </summary>
    ApplyPatch,

    /// <summary>
    /// Starting the module's Windows service.
    /// </summary>
    StartService
}
