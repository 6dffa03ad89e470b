/*
 * Starts the built executable with a single argument and checks the exit code and the combined
 * stdout and stderr for /help and for an unknown argument.
 */
using Xunit;

namespace Velriro.PatchManager.Tests;

public class CommandLineTests
{
    [Fact]
    public void Help_PrintsTheHelpTextAndSucceeds()
    {
        var run = Installer.Run(null, "/help");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("/silent, /s", run.Output);
        Assert.Contains("EXIT CODES:", run.Output);
    }

    [Fact]
    public void UnknownArgument_PrintsItsErrorAndTheHelpAndReturnsInvalidArguments()
    {
        var run = Installer.Run(null, "/bogus");

        Assert.Equal(2, run.ExitCode);
        Assert.Contains("Unknown argument: /bogus", run.Output);
        Assert.Contains("USAGE:", run.Output);
    }
}
