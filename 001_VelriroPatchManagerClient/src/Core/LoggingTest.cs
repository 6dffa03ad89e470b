/*
 * Runs a PatchLogger through a fixed script of calls: plain messages, a patch start, module
 * detection, backups, service stop and start, file changes, validations, progress, a caught
 * exception, rollback and completion. It then prints the tail of the log file. Sample
 * configuration, module and result objects come from the three private factory methods below. The
 * logger is created with a using declaration, so it is disposed only when TestComprehensiveLogging
 * returns, after the file has been read back.
 */
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.Core;

public static class LoggingTest
{
    public static async Task TestComprehensiveLogging()
    {
        Console.WriteLine("Starting comprehensive logging test...");

        using var patchLogger = new PatchLogger();

        // The path and session ID go to the console before any logging, so they are already shown
        // if a later call throws.
        Console.WriteLine($"Log file will be created at: {patchLogger.LogFilePath}");
        Console.WriteLine($"Session ID: {patchLogger.SessionId}");

        // Test basic logging
        patchLogger.LogInfo("Testing comprehensive logging system");
        patchLogger.LogDebug("This is a debug message");
        patchLogger.LogWarning("This is a warning message");

        // Test patch operations
        var testPatch = CreateTestPatchConfiguration();
        patchLogger.LogPatchStart(testPatch, "C:\\Backups\\Test");

        // Test module detection
        var testModule = CreateTestModuleInfo();
        patchLogger.LogModuleDetection("TestModule", testModule);

        // Test backup operations
        patchLogger.LogBackupOperation(BackupOperationType.Modified, "C:\\Program Files\\Test\\file.dll", "C:\\Backups\\Test\\file.dll", 1024000);
        // 5120000 is 5 × 1024000, so this sample total lines up with five files the size of the
        // one logged above.
        patchLogger.LogBackupCreated("C:\\Backups\\Test", 5, 5120000);

        // Test service operations
        patchLogger.LogServiceOperation("TestService", ServiceOperationType.Stop, true, TimeSpan.FromSeconds(2.5));
        patchLogger.LogServiceOperation("TestService", ServiceOperationType.Start, true, TimeSpan.FromSeconds(1.8));

        // Test file operations
        patchLogger.LogFileOperation(FileOperationType.Add, "TestModule", "newfile.dll", "abc123hash", true);
        patchLogger.LogFileOperation(FileOperationType.Modify, "TestModule", "existing.dll", "def456hash", true);
        patchLogger.LogFileOperation(FileOperationType.Delete, "TestModule", "oldfile.dll", "ghi789hash", true);

        // Test validation
        patchLogger.LogValidation("File Integrity", "C:\\Test\\file.dll", true, "Hash matches expected value");
        patchLogger.LogValidation("Module Compatibility", "TestModule", false, "Version mismatch detected");

        // Test progress logging
        patchLogger.LogProgress("Installing patches", 45.5, "Processing module TestModule");
        patchLogger.LogProgress("Installing patches", 78.2, "Verifying file integrity");
        patchLogger.LogProgress("Installing patches", 100, "Installation complete");

        // Test error logging
        try
        {
            // The exception is actually thrown rather than just constructed, so it carries a stack
            // trace. The FileNotFoundException gives LogError a two-level exception chain.
            throw new InvalidOperationException("This is a test exception", new FileNotFoundException("Test inner exception"));
        }
        catch (Exception ex)
        {
            patchLogger.LogError(ex, "Test error logging");
        }

        // Test rollback logging
        patchLogger.LogRollback("Patch validation failed", true);

        // Test patch completion
        var testResult = CreateTestPatchResult();
        // The 5.5 minutes match the StartTime offset used in CreateTestPatchResult.
        patchLogger.LogPatchComplete(true, TimeSpan.FromMinutes(5.5), testResult);

        // Generate summary report
        var summaryReport = await patchLogger.GenerateSummaryReport();
        patchLogger.LogInfo("Summary Report:\n{0}", summaryReport);

        Console.WriteLine("Comprehensive logging test completed!");
        Console.WriteLine($"Check the log file at: {patchLogger.LogFilePath}");

        // Display log file contents
        if (File.Exists(patchLogger.LogFilePath))
        {
            Console.WriteLine("\n--- Log File Sample (last 20 lines) ---");
            var lines = await File.ReadAllLinesAsync(patchLogger.LogFilePath);
            // TakeLast(20) returns every line when the file has fewer than twenty.
            var lastLines = lines.TakeLast(20);
            foreach (var line in lastLines)
            {
                Console.WriteLine(line);
            }
            Console.WriteLine("--- End of Log File Sample ---");
        }
    }

    /// <summary>
    /// Builds one module, TestModule, allowed from 1.0.0 to 2.0.0, whose ServiceName matches the
    /// service used in the calls above. Both registry entries hold the same literal text containing
    /// a {ModuleName} token.
    /// </summary>
    private static PatchConfiguration CreateTestPatchConfiguration()
    {
        return new PatchConfiguration
        {
            PatchInfo = new PatchInfo
            {
                Id = Guid.NewGuid(),
                Version = "1.0.0",
                ReleaseDate = DateTime.UtcNow,
                Description = "Test patch for comprehensive logging demonstration",
                Severity = PatchSeverity.Medium
            },
            TargetProducts = new TargetProducts
            {
                ProductFamily = "Velriro Forensic Tools",
                ProductVersion = "1.0.0",
                Modules = new Dictionary<string, ModuleConfiguration>
                {
                    ["TestModule"] = new ModuleConfiguration
                    {
                        MinVersion = "1.0.0",
                        MaxVersion = "2.0.0",
                        ServiceName = "TestService"
                    }
                }
            },
            RegistryKeys = new RegistryKeys
            {
                InstallPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\{ModuleName}",
                Version = "HKEY_LOCAL_MACHINE\\SOFTWARE\\{ModuleName}"
            }
        };
    }

    /// <summary>
    /// Version 1.5.0 falls inside the 1.0.0–2.0.0 range set in CreateTestPatchConfiguration, which
    /// agrees with IsCompatible being true.
    /// </summary>
    private static ModuleInfo CreateTestModuleInfo()
    {
        return new ModuleInfo
        {
            Name = "TestModule",
            InstalledVersion = new Version("1.5.0"),
            InstallPath = "C:\\Program Files\\TestModule",
            ServiceNames = ["TestService"],
            RegistryPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TestModule",
            IsInstalled = true,
            IsCompatible = true,
            CompatibilityMessage = "Module is compatible"
        };
    }

    private static PatchResult CreateTestPatchResult()
    {
        // StartTime and EndTime each read DateTime.UtcNow separately, so the span between them is
        // about 5.5 minutes rather than exactly that.
        var result = new PatchResult
        {
            IsSuccess = true,
            Message = "Patch applied successfully",
            StartTime = DateTime.UtcNow.AddMinutes(-5.5),
            EndTime = DateTime.UtcNow
        };

        // ModuleResults is appended to, never assigned here, so this relies on PatchResult
        // supplying that collection itself.
        result.ModuleResults.Add(new ModulePatchResult
        {
            ModuleName = "TestModule",
            IsSuccess = true,
            StatusMessage = "Module patched successfully",
            FilesAdded = 2,
            FilesModified = 3,
            FilesDeleted = 1,
            ServiceRestarted = true
        });

        return result;
    }
}
