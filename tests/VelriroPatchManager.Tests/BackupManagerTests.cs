/*
 * Checks how the BackupManager from the shared ServiceContainer handles files it cannot copy, and
 * a backup folder that does not exist. xUnit builds a new instance for each test, so each test
 * works in its own temporary folder. Dispose deletes that folder with everything in it.
 */
using Velriro.PatchManager.Client.Core;
using Velriro.PatchManager.Shared.Models;
using Xunit;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The backup manager as the container hands it out, on files in a temporary folder. A file held
/// open with FileShare.None cannot be copied, as when another process locks it.
/// </summary>
public class BackupManagerTests : IDisposable
{
    private readonly BackupManager _manager = ServiceContainer.Instance.GetService<BackupManager>();
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task CreateBackupAsync_FailsWhenAModifiedFileCannotBeCopied()
    {
        var file = Path.Combine(_root, "app.dll");
        File.WriteAllText(file, "original");
        // The stream stays open until the method returns, so the copy inside CreateBackupAsync
        // cannot open app.dll at any point while it is awaited.
        using var held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);

        var files = new List<BackupFileInfo> { new() { Module = "FTK", TargetPath = file, ManifestPath = "app.dll", OperationType = BackupOperationType.Modified } };
        // ThrowsAnyAsync also accepts any type derived from IOException, so the exact failure type
        // of the copy does not matter.
        await Assert.ThrowsAnyAsync<IOException>(() => _manager.CreateBackupAsync(files, Guid.NewGuid(), Path.Combine(_root, "backup")));
    }

    [Fact]
    public async Task RestoreDirectoryAsync_KeepsTheTargetWhenTheBackupFolderIsMissing()
    {
        var target = Path.Combine(_root, "plugins");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "one.dll"), "live");

        // If the backup folder is missing, the method returns false and leaves the target alone,
        // so the live file is still there afterwards.
        Assert.False(await _manager.RestoreDirectoryAsync(Path.Combine(_root, "missing"), target));
        Assert.Equal("live", File.ReadAllText(Path.Combine(target, "one.dll")));
    }

    [Fact]
    public async Task RestoreDirectoryAsync_ReportsAFileThatCannotBeCopied()
    {
        var backup = Path.Combine(_root, "backup");
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(backup, "one.dll"), "old");
        File.WriteAllText(Path.Combine(backup, "two.dll"), "old");
        // Only one.dll is locked. two.dll still arrives in the new plugins folder, so the restore
        // goes on past a failed file but still reports false.
        using var held = new FileStream(Path.Combine(backup, "one.dll"), FileMode.Open, FileAccess.Read, FileShare.None);

        Assert.False(await _manager.RestoreDirectoryAsync(backup, Path.Combine(_root, "plugins")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "plugins", "two.dll")));
    }
}
