namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Outcome of a patch run
/// </summary>
public sealed class PatchResult
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;
    public List<ModulePatchResult> ModuleResults { get; set; } = new();
    public List<PatchError> Errors { get; set; } = new();
    public BackupInfo? BackupInfo { get; set; }
    public RollbackResult? RollbackResult { get; set; }
}

public sealed class PatchError
{
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Module { get; set; }
    public string? ExceptionDetails { get; set; }
}

/// <summary>
/// Outcome of patching one module
/// </summary>
public sealed class ModulePatchResult
{
    public string ModuleName { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public bool WasPatched { get; set; }
    public bool WasRolledBack { get; set; }
    public ModuleStatus Status { get; set; } = ModuleStatus.PatchedSuccessfully;
    public string? StatusMessage { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public List<string> Errors { get; set; } = new();
    public int FilesAdded { get; set; }
    public int FilesModified { get; set; }
    public int FilesDeleted { get; set; }
    public int DirectoriesAdded { get; set; }
    public int DirectoriesModified { get; set; }
    public int DirectoriesDeleted { get; set; }
    public bool ServiceRestarted { get; set; }
    public ModuleRollbackInfo? RollbackInfo { get; set; }
}

public sealed class ModuleRollbackInfo
{
    public bool IsSuccessful { get; set; }
    public int FilesRestored { get; set; }
    public int FilesFailedToRestore { get; set; }
    public List<string> ServicesFailedToStart { get; set; } = new();
    public string? Message { get; set; }
}

/// <summary>
/// Outcome of a rollback
/// </summary>
public sealed class RollbackResult
{
    public bool IsFullySuccessful { get; set; }
    public bool FilesRestoreSuccess { get; set; }
    public int FilesRestored { get; set; }
    public int FilesFailedToRestore { get; set; }
    public List<string> ServicesFailedToStop { get; set; } = new();
    public List<string> ServicesFailedToStart { get; set; } = new();
    public List<string> ProcessesFailedToTerminate { get; set; } = new();

    public string GetSummary()
    {
        var parts = new List<string>
        {
            FilesRestoreSuccess
                ? $"{FilesRestored} file(s) restored"
                : $"{FilesFailedToRestore} file(s) failed to restore"
        };
        if (ServicesFailedToStop.Count > 0)
            parts.Add($"services failed to stop: {string.Join(", ", ServicesFailedToStop)}");
        if (ProcessesFailedToTerminate.Count > 0)
            parts.Add($"processes failed to terminate: {string.Join(", ", ProcessesFailedToTerminate)}");
        if (ServicesFailedToStart.Count > 0)
            parts.Add($"services failed to start: {string.Join(", ", ServicesFailedToStart)}");
        return string.Join("; ", parts);
    }
}
