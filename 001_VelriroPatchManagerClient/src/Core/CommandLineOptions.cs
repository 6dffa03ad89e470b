using System.Diagnostics.CodeAnalysis;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Represents parsed command-line options for the patch installer
    /// </summary>
    public sealed class CommandLineOptions
    {
        /// <summary>
        /// Gets whether the installer runs in silent mode
        /// </summary>
        public bool IsSilentMode { get; private set; }

        /// <summary>
        /// Gets whether help was requested
        /// </summary>
        public bool ShowHelp { get; private set; }

        /// <summary>
        /// Gets the custom backup path (if specified)
        /// </summary>
        public string? BackupPath { get; private set; }

        /// <summary>
        /// Gets the custom log file path (if specified)
        /// </summary>
        public string? LogPath { get; private set; }

        /// <summary>
        /// Gets whether parsing completed without errors
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        /// <summary>
        /// Gets parsing errors
        /// </summary>
        public List<string> Errors { get; } = new();

        /// <summary>
        /// Parses command-line arguments
        /// </summary>
        /// <param name="args">Command-line arguments</param>
        /// <returns>Parsed options</returns>
        public static CommandLineOptions Parse(string[] args)
        {
            // Parsing never throws on bad input; each problem is appended to Errors so the caller
            // can report all of them at once and check IsValid.
            var options = new CommandLineOptions();

            // With no arguments every flag stays false and both paths stay null, which the caller
            // treats as a windowed run.
            if (args == null || args.Length == 0)
            {
                // Default to GUI mode
                return options;
            }

            foreach (var arg in args)
            {
                // Matching is case-insensitive, so "/SILENT" and "/Silent" behave like "/silent";
                // the original arg is still used below so path casing is kept.
                var lowerArg = arg.ToLowerInvariant();

                // Parse mode
                if (lowerArg == "/silent" || lowerArg == "/s")
                {
                    // Repeated flags are harmless; a second "/s" just sets the same value again.
                    options.IsSilentMode = true;
                    continue;
                }

                // Parse help
                if (lowerArg == "/help" || lowerArg == "/?")
                {
                    options.ShowHelp = true;
                    continue;
                }

                // Parse custom backup path
                if (lowerArg.StartsWith("/backup:"))
                {
                    // The offset 8 is the length of "/backup:". Surrounding quotes of either kind
                    // are stripped, so /backup:"D:\Backups" yields D:\Backups.
                    var path = arg.Substring(8).Trim('"', '\'');
                    // A bare "/backup:" or one holding only quotes or spaces leaves an empty path,
                    // which counts as an error rather than falling back to the default.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        options.Errors.Add("Backup path cannot be empty");
                    }
                    else
                    {
                        // GetFullPath turns a relative path into an absolute one against the
                        // current directory and throws on malformed paths; nothing is created on
                        // disk here.
                        try
                        {
                            // Validate the path but don't create it yet (will be created during backup)
                            var fullPath = Path.GetFullPath(path);
                            // If /backup: appears more than once, the last valid value wins.
                            options.BackupPath = fullPath;
                        }
                        catch (Exception ex)
                        {
                            options.Errors.Add($"Invalid backup path: {ex.Message}");
                        }
                    }
                    // Skipping the rest of the loop body keeps a matched option from also being
                    // reported as unknown.
                    continue;
                }

                // Parse custom log path
                if (lowerArg.StartsWith("/log:"))
                {
                    // The offset 5 is the length of "/log:". Quote stripping and the empty check
                    // work the same as for the backup path.
                    var path = arg.Substring(5).Trim('"', '\'');
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        options.Errors.Add("Log path cannot be empty");
                    }
                    else
                    {
                        try
                        {
                            // Validate the path
                            var fullPath = Path.GetFullPath(path);
                            options.LogPath = fullPath;
                        }
                        catch (Exception ex)
                        {
                            options.Errors.Add($"Invalid log path: {ex.Message}");
                        }
                    }
                    continue;
                }

                // Unknown argument
                options.Errors.Add($"Unknown argument: {arg}");
            }

            // If silent mode but no backup path specified, use default timestamped path
            if (options.IsSilentMode && string.IsNullOrWhiteSpace(options.BackupPath))
            {
                // The folder name is built from local time to the second, so two silent runs
                // started within the same second resolve to the same backup folder.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var defaultBackupRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Backups"
                );
                // timestamp is already a string, so the format specifier in this interpolation has
                // no effect and the name comes out as Patch_yyyyMMdd_HHmmss.
                var backupFolderName = $"Patch_{timestamp:yyyyMMdd_HHmmss}";
                // A default backup path is filled in only in silent mode; in windowed mode
                // BackupPath stays null unless /backup: was given.
                options.BackupPath = Path.Combine(defaultBackupRoot, backupFolderName);
            }

            return options;
        }

        /// <summary>
        /// Gets help text for command-line usage
        /// </summary>
        public static string GetHelpText()
        {
            return @"
GarriZo Installer
Version 1.0.0

USAGE:
    GarriZo.exe [options]

OPTIONS:
    /silent, /s              Run in silent mode (no GUI, console output only)
    /backup:<path>           Specify custom backup location
                             Default: %ProgramData%\VelriroPatchManager\Backups
    /log:<path>              Specify custom log file location
                             Default: %ProgramData%\VelriroPatchManager\Logs\PatchLogs
    /help, /?                Display this help information

EXIT CODES:
    0  - Success
    1  - General failure
    2  - Invalid arguments
    3  - Patch validation failed
    4  - Module detection failed
    5  - Backup failed
    6  - Patch application failed
    7  - Service control failed
    8  - Insufficient permissions
    9  - Operation cancelled
    10 - Insufficient disk space

EXAMPLES:
    # Run with GUI (default)
    GarriZo.exe

    # Silent installation with default settings
    GarriZo.exe /silent

    # Silent with custom backup location
    GarriZo.exe /silent /backup:""D:\Backups""

    # Silent with custom log location
    GarriZo.exe /silent /log:""D:\Logs""

NOTES:
    - Administrator privileges are required
    - Backup is MANDATORY and will always be created
    - All services will be automatically stopped and restarted
    - Detailed logs are written to the log directory

For support, contact Velriro Inc.
";
        }
    }
}
