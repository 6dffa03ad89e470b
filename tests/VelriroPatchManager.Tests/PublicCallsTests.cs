/*
 * Calls public entry points in-process instead of through the executable. It covers the
 * configuration manager's load, save and validation, the logging demo, and the patch engine
 * applied to the sample patch zipped in memory. The engine tests point REGISTRY_STUB_ROOT and
 * SERVICES_STUB_ROOT at a freshly laid-out sample through process-wide environment variables.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Velriro.PatchManager.Client.Core;
using Velriro.PatchManager.Shared.Core;
using Xunit;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The public calls that no start of the program reaches, each called on the sample patch and install.
/// </summary>
public class PublicCallsTests
{
    private static readonly string Sample = Path.Combine(Installer.Root, "stubs", "sample");

    [Fact]
    public async Task ConfigurationManager_LoadsTheSampleSavesItLoadableAndListsEveryProblemOfAnInvalidFile()
    {
        var manager = new ConfigurationManager(NullLogger<ConfigurationManager>.Instance);
        var dir = Directory.CreateTempSubdirectory().FullName;
        var config = await manager.LoadConfigurationAsync(Path.Combine(Sample, "patch", "patch-config.json"));
        Assert.Equal("InstallDir", config.TargetProducts.Modules["FTK"].RegistryConfig.InstallPath.KeyName);
        await manager.SaveConfigurationAsync(config, Path.Combine(dir, "saved.json"));
        var reloaded = await manager.LoadConfigurationAsync(Path.Combine(dir, "saved.json"));
        // Comparing the JSON serialization of both objects checks that saving and loading again
        // keeps every serialized property, without a deep-equality helper.
        Assert.Equal(JsonSerializer.Serialize(config), JsonSerializer.Serialize(reloaded));

        File.WriteAllText(Path.Combine(dir, "bad.json"),
            """{ "targetProducts": { "modules": { "FTK": { "minVersion": "8.x", "registryConfig": { "installPath": { "registryPath": "SOFTWARE\\V" } } } } } }""");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.LoadConfigurationAsync(Path.Combine(dir, "bad.json")));
        string[] problems = ["Patch version is required", "Patch description is required", "Product family is required",
            "Product version is required", "MinVersion '8.x' is not a valid", "Invalid registry configuration",
            "InstallPath key name is required", "Version registry path is required", "Version key name is required"];
        Assert.All(problems, problem => Assert.Contains(problem, error.Message));
        // The message splits into one piece per problem plus one more, so nine problems give ten
        // pieces. This means no problem beyond those listed is reported.
        Assert.Equal(problems.Length + 1, error.Message.Split('\n').Length);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LoggingTest_WritesAFullSessionLogAndPrintsItsLastTwentyLines()
    {
        // Console output is captured for the duration of the call. The finally block restores it
        // even if the call throws, so later output is not left going into the StringWriter.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            await LoggingTest.TestComprehensiveLogging();
        }
        finally
        {
            Console.SetOut(console);
        }

        var printed = output.ToString().Split(Environment.NewLine);
        // The range [29..] cuts off the 29-character prefix "Log file will be created at: ", which
        // leaves the log file's path.
        var log = File.ReadAllLines(printed.Single(line => line.StartsWith("Log file will be created at: "))[29..]);
        Assert.Contains(log, line => line.Contains("PATCH INSTALLATION STARTED"));
        Assert.Contains(log, line => line.Contains("Summary Report:"));
        // The printed sample is the block between the line starting "--- Log File Sample" and the
        // end marker. It must equal the last 20 lines of the log file, in order.
        Assert.Equal(log.TakeLast(20), printed.SkipWhile(line => !line.StartsWith("--- Log File Sample")).Skip(1)
            .TakeWhile(line => line != "--- End of Log File Sample ---"));
    }

    [Fact]
    public async Task ApplyPatchAsync_AppliesTheSamplePackageGivenAsBytesWithItsFolderEntries()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var install = Path.Combine(root, "install", "FTK");
        var key = Path.Combine(root, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Velriro", "FTK");
        foreach (var (name, value) in Installer.SetUpSample(root))
        {
            // These variables are set for the whole process, so the engine created below reads
            // this test's registry and service folders.
            Environment.SetEnvironmentVariable(name, value);
        }

        using var engine = ServiceContainer.GetPatchEngine(isSilentMode: true);
        // The engine receives the package as raw zip bytes that contain explicit folder entries.
        var result = await engine.ApplyPatchAsync(ZipWithFolderEntries(Path.Combine(Sample, "patch")), backupLocation: Path.Combine(root, "backup"));

        Assert.True(result.IsSuccess, result.Message);
        Assert.False(File.Exists(Path.Combine(install, "legacy.dll")));
        foreach (var file in new[] { "hotfix.dll", "settings.cfg", Path.Combine("plugins", "one.dll") })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(Sample, "patch", "files", "FTK", file)), File.ReadAllBytes(Path.Combine(install, file)));
        }
        Assert.Equal("8.5.6.1", JsonDocument.Parse(File.ReadAllText(Path.Combine(key, "values.json"))).RootElement.GetProperty("Version").GetString());
        foreach (var file in new[] { "legacy.dll", "settings.cfg" })
        {
            // The backup's files folder holds the original bytes of the file the patch deletes and
            // of the file it modifies.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Sample, "install", "FTK", file)), File.ReadAllBytes(Path.Combine(root, "backup", "files", file)));
        }
        Assert.True(File.Exists(Path.Combine(root, "backup", "backup-manifest.json")));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task ApplyPatchAsync_WithoutABackup_StartsTheStoppedServiceAgainWhenAModuleFails()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, value) in Installer.SetUpSample(root))
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        // The edited settings.cfg makes the module fail, as asserted below. With createBackup
        // false, the check is that the stopped service is started again anyway.
        File.WriteAllText(Path.Combine(root, "install", "FTK", "settings.cfg"), "edited on site\n");

        using var engine = ServiceContainer.GetPatchEngine(isSilentMode: true);
        var result = await engine.ApplyPatchAsync(ZipWithFolderEntries(Path.Combine(Sample, "patch")), createBackup: false);

        Assert.False(result.IsSuccess, result.Message);
        Assert.Contains("\"Running\"", File.ReadAllText(Path.Combine(root, "services", "SampleModuleService.json")));
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Zips a folder as `zip -r` does: every folder has an entry of its own.
    /// </summary>
    private static byte[] ZipWithFolderEntries(string folder)
    {
        var data = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory has been
        // written. ToArray still works after the stream is closed.
        using (var zip = new ZipArchive(data, ZipArchiveMode.Create))
        {
            foreach (var path in Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetRelativePath(folder, path).Replace('\\', '/');
                if (Directory.Exists(path))
                {
                    // A trailing "/" marks a folder entry, the same way zip -r writes one for
                    // every folder.
                    zip.CreateEntry(name + "/");
                }
                else
                {
                    zip.CreateEntryFromFile(path, name);
                }
            }
        }
        return data.ToArray();
    }
}
