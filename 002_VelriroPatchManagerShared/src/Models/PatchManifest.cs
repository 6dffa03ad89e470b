namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Patch manifest as read from patch-manifest.xml: the operations per module, in patch order
/// </summary>
public sealed class PatchManifest
{
    public List<ModulePatch> Modules { get; set; } = new();
}

public sealed class ModulePatch
{
    public string Name { get; set; } = string.Empty;
    public PatchOperations Operations { get; set; } = new();
}

/// <summary>
/// A module's operations; paths are relative to the module's install folder
/// </summary>
public sealed class PatchOperations
{
    public List<FileOperation> AddFiles { get; set; } = new();
    public List<ModifyFileOperation> ModifyFiles { get; set; } = new();
    public List<DeleteFileOperation> DeleteFiles { get; set; } = new();
    public List<DirectoryOperation> AddDirectories { get; set; } = new();
    public List<ModifyDirectoryOperation> ModifyDirectories { get; set; } = new();
    public List<DeleteDirectoryOperation> DeleteDirectories { get; set; } = new();
}

public class FileOperation
{
    public string Path { get; set; } = string.Empty;
    /// <summary>Hash of the new file; empty when not checked</summary>
    public string Hash { get; set; } = string.Empty;
    public long Size { get; set; }
}

public sealed class ModifyFileOperation : FileOperation
{
    public string? OriginalHash { get; set; }
}

public sealed class DeleteFileOperation
{
    public string Path { get; set; } = string.Empty;
    public string? ExpectedHash { get; set; }
}

public class DirectoryOperation
{
    public string Path { get; set; } = string.Empty;
    public bool Recursive { get; set; }
    public int FileCount { get; set; }
    public long Size { get; set; }
    public string? Hash { get; set; }
    public List<string>? ExcludePatterns { get; set; }
}

public sealed class ModifyDirectoryOperation : DirectoryOperation
{
    public string? OriginalHash { get; set; }
    public bool PreserveExtraSubdirectories { get; set; }
}

public sealed class DeleteDirectoryOperation
{
    public string Path { get; set; } = string.Empty;
    public bool Force { get; set; }
    public string? ExpectedHash { get; set; }
}
