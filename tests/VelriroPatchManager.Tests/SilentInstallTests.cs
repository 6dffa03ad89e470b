/*
 * Runs a packed copy of the built executable with /silent against a fresh sample layout. It then
 * inspects the install folder, the registry key file, the service file, the backup manifest and
 * the log. xUnit creates a new instance for each test, so each test packs its own executable and
 * gets its own run folder, and Dispose deletes both. Each test changes the sample before the run:
 * an edited file, a newer version, a blocked manifest path, an unreadable service file, or the key
 * moved to the 32-bit node.
 */
using System.Text.Json;
using Xunit;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// /silent on the packed executable, through the registry and service stand-ins.
/// </summary>
public sealed class SilentInstallTests : IDisposable
{
    private readonly string _run = Directory.CreateTempSubdirectory("silent-").FullName;
    /// <summary>
    /// The packed file gets a random 8-character suffix, so each test's copy is a separate file
    /// beside the built executable.
    /// </summary>
    private readonly string _exe = Installer.Pack(Installer.SamplePatch);
    private readonly Dictionary<string, string> _environment;

    /// <summary>
    /// The environment is built in the constructor, after the field initializers have created _run,
    /// because SetUpSample lays the sample out inside that folder.
    /// </summary>
    public SilentInstallTests() => _environment = Installer.SetUpSample(_run);

    private string Install(string name) => Path.Combine(_run, "install", "FTK", name);

    private string ModuleKey => Path.Combine(_run, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Velriro", "FTK", "values.json");

    private Installer.Result RunSilent() =>
        Installer.Run(_exe, $"/silent /backup:{_run}/backup /log:{_run}/logs", _environment);

    [Fact]
    public void Silent_PatchesTheInstalledModule_BacksUp_RestartsItsService_AndWritesTheNewVersion()
    {
        var run = RunSilent();

        // The program's output is the failure message, so a wrong exit code shows what the program
        // printed.
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("Sample module configuration, version 8.5.6\n", File.ReadAllText(Install("settings.cfg")));
        Assert.True(File.Exists(Install("hotfix.dll")));
        Assert.True(File.Exists(Install(Path.Combine("plugins", "one.dll"))));
        Assert.False(File.Exists(Install("legacy.dll")));
        Assert.Contains("\"8.5.6.1\"", File.ReadAllText(ModuleKey));
        Assert.Contains("\"Running\"", File.ReadAllText(Path.Combine(_run, "services", "SampleModuleService.json")));

        using var backup = JsonDocument.Parse(File.ReadAllText(Path.Combine(_run, "backup", "backup-manifest.json")));
        var backedUp = backup.RootElement.GetProperty("backedUpFiles").EnumerateArray()
            .Where(file => file.GetProperty("backupPath").GetString() != "")
            .Select(file => file.GetProperty("manifestPath").GetString());
        Assert.Equal(new[] { "legacy.dll", "settings.cfg" }, backedUp.Order());
        Assert.Equal("obsolete component\n", File.ReadAllText(Path.Combine(_run, "backup", "files", "legacy.dll")));
        Assert.True(File.Exists(Path.Combine(_run, "backup", "HotfixRollback.exe")));

        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_run, "logs"), "patch_*.log")));
        Assert.Contains("STEP 3: STOPPING ALL SERVICES", log);
        Assert.Contains("STEP 7: STARTING ALL SERVICES", log);
        Assert.Contains($"Detailed logs: {_run}/logs", run.Output);
    }

    [Fact]
    public void Silent_WhenAModifiedFileIsNotTheOriginal_RollsEverythingBack()
    {
        // The file the patch modifies no longer matches what the patch expects. The run must
        // therefore exit with 6 and undo everything: the deleted file returns, the edit stays, the
        // added file is removed and the version is back at 8.5.5.0.
        File.WriteAllText(Install("settings.cfg"), "edited on site\n");

        var run = RunSilent();

        Assert.True(run.ExitCode == 6, run.Output);
        Assert.Contains("=== Rollback Status ===", run.Output);
        Assert.Contains("Rollback completed successfully", run.Output);
        Assert.Equal("obsolete component\n", File.ReadAllText(Install("legacy.dll")));
        Assert.Equal("edited on site\n", File.ReadAllText(Install("settings.cfg")));
        Assert.False(File.Exists(Install("hotfix.dll")));
        Assert.Contains("\"8.5.5.0\"", File.ReadAllText(ModuleKey));
    }

    [Fact]
    public void Silent_WithNoCompatibleModule_ReturnsModuleDetectionFailed()
    {
        File.WriteAllText(ModuleKey, JsonSerializer.Serialize(new { InstallDir = Install(""), Version = "9.0.0.0" }));

        var run = RunSilent();

        Assert.True(run.ExitCode == 4, run.Output);
        Assert.Contains("[MODULE_NOT_FOUND]", run.Output);
        Assert.True(File.Exists(Install("legacy.dll")));
    }

    [Fact]
    public void Silent_WhenTheBackupFails_StartsTheStoppedServiceAgain()
    {
        // A directory sits where the backup manifest file must be written, so the backup step
        // fails after the service has been stopped.
        Directory.CreateDirectory(Path.Combine(_run, "backup", "backup-manifest.json"));

        var run = RunSilent();

        Assert.True(run.ExitCode == 6, run.Output);
        Assert.Contains("\"Running\"", File.ReadAllText(Path.Combine(_run, "services", "SampleModuleService.json")));
        Assert.True(File.Exists(Install("legacy.dll")));
    }

    [Fact]
    public void Silent_WhenTheServiceCannotBeRead_PatchesNothing()
    {
        // The service file is not valid JSON, so the run ends with exit code 7 before any file of
        // the install is touched.
        File.WriteAllText(Path.Combine(_run, "services", "SampleModuleService.json"), "{ unreadable");

        var run = RunSilent();

        Assert.True(run.ExitCode == 7, run.Output);
        Assert.True(File.Exists(Install("legacy.dll")));
        Assert.False(File.Exists(Install("hotfix.dll")));
    }

    [Fact]
    public void Silent_WithTheModuleIn32BitRegistryOnly_WritesTheNewVersionThere()
    {
        var software = Path.Combine(_run, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE");
        Directory.CreateDirectory(Path.Combine(software, "WOW6432Node"));
        // The product key folder is moved under WOW6432Node, so the module is found only in the
        // 32-bit view, and the new version must be written back there.
        Directory.Move(Path.Combine(software, "Velriro"), Path.Combine(software, "WOW6432Node", "Velriro"));

        var run = RunSilent();

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("\"8.5.6.1\"", File.ReadAllText(Path.Combine(software, "WOW6432Node", "Velriro", "FTK", "values.json")));
    }

    public void Dispose()
    {
        File.Delete(_exe);
        Directory.Delete(_run, recursive: true);
    }
}
