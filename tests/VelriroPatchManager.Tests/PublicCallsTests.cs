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
    private static readonly string Sample = Path.Combine(RepoRoot(AppContext.BaseDirectory), "stubs", "sample");

    [Fact]
    public async Task ConfigurationManager_LoadsTheSampleSavesItLoadableAndListsEveryProblemOfAnInvalidFile()
    {
        var manager = new ConfigurationManager(NullLogger<ConfigurationManager>.Instance);
        var dir = Directory.CreateTempSubdirectory().FullName;
        var config = await manager.LoadConfigurationAsync(Path.Combine(Sample, "patch", "patch-config.json"));
        Assert.Equal("InstallDir", config.TargetProducts.Modules["FTK"].RegistryConfig.InstallPath.KeyName);
        await manager.SaveConfigurationAsync(config, Path.Combine(dir, "saved.json"));
        var reloaded = await manager.LoadConfigurationAsync(Path.Combine(dir, "saved.json"));
        Assert.Equal(JsonSerializer.Serialize(config), JsonSerializer.Serialize(reloaded));

        File.WriteAllText(Path.Combine(dir, "bad.json"),
            """{ "targetProducts": { "modules": { "FTK": { "minVersion": "8.x", "registryConfig": { "installPath": { "registryPath": "SOFTWARE\\V" } } } } } }""");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.LoadConfigurationAsync(Path.Combine(dir, "bad.json")));
        string[] problems = ["Patch version is required", "Patch description is required", "Product family is required",
            "Product version is required", "MinVersion '8.x' is not a valid", "Invalid registry configuration",
            "InstallPath key name is required", "Version registry path is required", "Version key name is required"];
        Assert.All(problems, problem => Assert.Contains(problem, error.Message));
        Assert.Equal(problems.Length + 1, error.Message.Split('\n').Length);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LoggingTest_WritesAFullSessionLogAndPrintsItsLastTwentyLines()
    {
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
        var log = File.ReadAllLines(printed.Single(line => line.StartsWith("Log file will be created at: "))[29..]);
        Assert.Contains(log, line => line.Contains("PATCH INSTALLATION STARTED"));
        Assert.Contains(log, line => line.Contains("Summary Report:"));
        Assert.Equal(log.TakeLast(20), printed.SkipWhile(line => !line.StartsWith("--- Log File Sample")).Skip(1)
            .TakeWhile(line => line != "--- End of Log File Sample ---"));
    }

    private static string RepoRoot(string dir) =>
        File.Exists(Path.Combine(dir, "VelriroPatchManager.slnx")) ? dir : RepoRoot(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!);
}
