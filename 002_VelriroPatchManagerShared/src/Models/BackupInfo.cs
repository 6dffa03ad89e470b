namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// A backup taken before patching, saved as backup-manifest.json in the backup folder
/// </summary>
public sealed class BackupInfo
{
    public Guid BackupId { get; set; } = Guid.NewGuid();
    public Guid PatchId { get; set; }
    public string BackupLocation { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public List<BackupFile> BackedUpFiles { get; set; } = new();
    public long TotalSize { get; set; }
    public bool IsVerified { get; set; }
    public Dictionary<string, string> PreviousModuleVersions { get; set; } = new();
    public PatchConfiguration? PatchConfiguration { get; set; }
    public string? PreviousSuiteVersion { get; set; }
}

/// <summary>
/// One backed-up file or directory
/// </summary>
public sealed class BackupFile
{
    public string OriginalPath { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public string ManifestPath { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public long Size { get; set; }
    public BackupOperationType OperationType { get; set; }
    public string Module { get; set; } = string.Empty;
}

/// <summary>
/// A file the engine asks the backup manager to back up
/// </summary>
public sealed class BackupFileInfo
{
    public string TargetPath { get; set; } = string.Empty;
    public string ManifestPath { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public BackupOperationType OperationType { get; set; }
}
