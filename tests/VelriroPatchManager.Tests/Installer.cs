using System.Diagnostics;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// Runs the program's executable as a user does, as a child process.
/// </summary>
public static class Installer
{
    public static string BuiltExecutable =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "VelriroPatchManager.exe" : "VelriroPatchManager");

    public record Result(int ExitCode, string Output);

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
}
