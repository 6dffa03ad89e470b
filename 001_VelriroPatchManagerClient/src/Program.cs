using Avalonia;
using Avalonia.ReactiveUI;
using Velriro.PatchManager.Client.Core;

namespace Velriro.PatchManager.Client
{
    public static class Program
    {
        /// <summary>
        /// /help prints the help, /silent runs the console installer and returns its exit code,
        /// no argument opens the wizard.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var options = CommandLineOptions.Parse(args);
            if (options.IsValid && options.LogPath != null)
            {
                ServiceContainer.Instance.RegisterInstance<IPatchLogger>(new PatchLogger(options.LogPath));
            }

            if (!options.IsValid || options.ShowHelp || options.IsSilentMode)
            {
                return RunConsole(options);
            }

            try
            {
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                ServiceContainer.Instance.Dispose();
            }
        }

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();

        private static int RunConsole(CommandLineOptions options)
        {
            // A WinExe has no console of its own on Windows: write to the one it was started from.
            if (OperatingSystem.IsWindows())
            {
                ConsoleHelper.AttachToParentConsole();
            }

            try
            {
                if (!options.IsValid)
                {
                    foreach (var error in options.Errors)
                    {
                        Console.Error.WriteLine(error);
                    }

                    Console.WriteLine(CommandLineOptions.GetHelpText());
                    return ExitCodes.InvalidArguments;
                }

                if (options.ShowHelp)
                {
                    Console.WriteLine(CommandLineOptions.GetHelpText());
                    return ExitCodes.Success;
                }

                return new SilentInstaller(options).RunAsync().GetAwaiter().GetResult();
            }
            finally
            {
                ServiceContainer.Instance.Dispose();
                if (OperatingSystem.IsWindows())
                {
                    ConsoleHelper.FreeConsole();
                }
            }
        }
    }
}
