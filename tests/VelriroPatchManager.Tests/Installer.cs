using System.Diagnostics;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// Runs the program's executable as a user does, as a child process, on the sample of stubs/sample.
/// </summary>
public static class Installer
{
    public static string BuiltExecutable =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "VelriroPatchManager.exe" : "VelriroPatchManager");

    /// <summary>The repository's root folder.</summary>
    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    public static string SamplePatch => Path.Combine(Root, "stubs", "sample", "patch");

    public record Result(int ExitCode, string Output);

    /// <summary>
    /// Lays out the sample install, registry and service in the run folder (stubs/sample/setup.sh)
    /// and returns the environment that points the stand-ins at it.
    /// </summary>
    public static Dictionary<string, string> SetUpSample(string run)
    {
        Check(Run("bash", $"\"{Path.Combine(Root, "stubs", "sample", "setup.sh")}\" \"{run}\""));
        return new()
        {
            ["REGISTRY_STUB_ROOT"] = Path.Combine(run, "registry"),
            ["SERVICES_STUB_ROOT"] = Path.Combine(run, "services")
        };
    }

    /// <summary>
    /// Packs the patch folder into a copy of the built executable (stubs/pack.py) beside it.
    /// </summary>
    public static string Pack(string patchFolder)
    {
        var packed = BuiltExecutable + "-" + Guid.NewGuid().ToString("N")[..8];
        Check(Run("python3", $"\"{Path.Combine(Root, "stubs", "pack.py")}\" \"{patchFolder}\" \"{BuiltExecutable}\" \"{packed}\""));
        return packed;
    }

    /// <summary>
    /// Runs the executable (the built one when exe is null) with the given environment and
    /// returns its exit code and everything it printed.
    /// </summary>
    public static Result Run(string? exe, string arguments, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(exe ?? BuiltExecutable, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new Result(process.ExitCode, output + error.Result);
    }

    private static void Check(Result result)
    {
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Output);
        }
    }

    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "VelriroPatchManager.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);
}
