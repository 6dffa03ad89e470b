using System.Runtime.InteropServices;
using System.Text;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Helper class for console output in silent mode
    /// </summary>
    public static class ConsoleHelper
    {
        // P/Invoke declarations for console management
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FreeConsole")]
        private static extern bool FreeConsoleInternal();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int ATTACH_PARENT_PROCESS = -1;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Attaches to the parent console process (the console where the exe was run from)
        /// </summary>
        public static bool AttachToParentConsole()
        {
            // ATTACH_PARENT_PROCESS (-1) attaches to the console of the process that launched this
            // one; the call fails when that parent has no console, as with an Explorer launch.
            if (AttachConsole(ATTACH_PARENT_PROCESS))
            {
                // Reinitialize Console handles after attaching
                InitializeConsoleHandles();
                // The console streams are rebuilt only after a successful attach, since the ones
                // created at startup were not bound to the parent console.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Frees the attached console
        /// </summary>
        public static void FreeConsole()
        {
            FreeConsoleInternal();
        }

        /// <summary>
        /// Redirects Console output streams to attached console
        /// </summary>
        private static void InitializeConsoleHandles()
        {
            // Any failure while rebinding is swallowed so a broken console never stops the
            // install; output may simply be lost.
            try
            {
                // Set Console encoding to UTF-8
                Console.OutputEncoding = Encoding.UTF8;

                // Reopen standard output streams
                var stdout = new StreamWriter(Console.OpenStandardOutput())
                {
                    AutoFlush = true
                };
                // AutoFlush makes each write appear at once, so silent-mode progress is not held
                // in a buffer when the process exits.
                Console.SetOut(stdout);

                var stderr = new StreamWriter(Console.OpenStandardError())
                {
                    AutoFlush = true
                };
                Console.SetError(stderr);
            }
            catch
            {
                // If Console initialization fails, we'll still try to write to stdout
                // This may happen if there's no console window attached
            }
        }

        /// <summary>
        /// Hides the console window (when running in GUI mode)
        /// </summary>
        public static void HideConsoleWindow()
        {
            var handle = GetConsoleWindow();
            // GetConsoleWindow returns zero when no console is attached, so both show and hide do
            // nothing in that case.
            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, SW_HIDE);
            }
        }

        /// <summary>
        /// Shows the console window
        /// </summary>
        public static void ShowConsoleWindow()
        {
            var handle = GetConsoleWindow();
            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, SW_SHOW);
            }
        }

        /// <summary>
        /// Checks if a console window is available
        /// </summary>
        public static bool HasConsoleWindow()
        {
            return GetConsoleWindow() != IntPtr.Zero;
        }
    }
}
