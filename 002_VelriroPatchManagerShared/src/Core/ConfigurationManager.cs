/*
 * Reads a patch configuration from a JSON file, validates it and writes it back out. Loading
 * follows a fixed path: check that the file exists, read the text, deserialize it with lenient
 * options, then run validation. Validation walks the patch info, the target product and every
 * module entry, collects every problem into one shared list, and throws a single
 * InvalidOperationException listing them all. Saving serializes with camel-case indented output,
 * which the lenient reader accepts again. The only state is the injected logger; the serializer
 * options are static and shared by every instance.
 */
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Velriro.PatchManager.Shared.Core;

/// <summary>
/// Manages loading and validation of patch configuration files
/// </summary>
public sealed class ConfigurationManager
{
    private readonly ILogger<ConfigurationManager> _logger;
    
    // Deserialization defaults for the config JSON: camel-case property names,
    // case-insensitive matching, trailing commas allowed and comments skipped.
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    // Indented, camel-case output for SaveConfigurationAsync.
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ConfigurationManager(ILogger<ConfigurationManager> logger)
    {
        // A null logger fails at construction, so the rest of the class can use _logger without
        // null checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Loads patch configuration from file
    /// </summary>
    /// <param name="configPath">Path to configuration file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Loaded patch configuration</returns>
    public async Task<PatchConfiguration> LoadConfigurationAsync(string configPath, CancellationToken cancellationToken = default)
    {
        // Only null is rejected here. An empty or whitespace path makes File.Exists return false,
        // which produces the FileNotFoundException below.
        ArgumentNullException.ThrowIfNull(configPath);

        if (!File.Exists(configPath))
        {
            // Thrown before the try block, so neither catch clause below logs it.
            throw new FileNotFoundException($"Configuration file not found: {configPath}");
        }

        try
        {
            _logger.LogInformation("Loading patch configuration from: {ConfigPath}", configPath);
            
            // The token is only passed to the read; deserialization and validation run without it.
            // A cancellation exception lands in the general catch and is logged before being
            // rethrown.
            var json = await File.ReadAllTextAsync(configPath, cancellationToken).ConfigureAwait(false);
            // JSON whose content is the literal null deserializes to a null reference rather than
            // throwing, which is the case the check below handles.
            var config = JsonSerializer.Deserialize<PatchConfiguration>(json, ReadOptions);
            
            if (config == null)
            {
                // An InvalidOperationException is not a JsonException, so it goes to the general
                // catch clause and is logged and rethrown unchanged.
                throw new InvalidOperationException("Failed to deserialize patch configuration");
            }

            // Validate configuration
            await ValidateConfigurationAsync(config).ConfigureAwait(false);
            
            _logger.LogInformation("Successfully loaded configuration for patch {PatchVersion} targeting {ModuleCount} modules", 
                config.PatchInfo.Version, config.TargetProducts.Modules.Count);
            
            return config;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse JSON configuration file: {ConfigPath}", configPath);
            // Only JSON syntax or type mismatches are wrapped here, with the original exception
            // kept as the inner exception. Validation failures are InvalidOperationException and
            // pass through the general catch instead.
            throw new InvalidOperationException($"Invalid JSON in configuration file: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration from: {ConfigPath}", configPath);
            // A bare throw rethrows the same exception with its stack trace preserved.
            throw;
        }
    }

    /// <summary>
    /// Validates the patch configuration
    /// </summary>
    /// <param name="config">Configuration to validate</param>
    private async Task ValidateConfigurationAsync(PatchConfiguration config)
    {
        // Collects errors instead of throwing on the first one, so a single exception reports
        // every problem at once.
        var errors = new List<string>();

        // Validate patch info
        if (string.IsNullOrWhiteSpace(config.PatchInfo.Version))
        {
            errors.Add("Patch version is required");
        }

        if (string.IsNullOrWhiteSpace(config.PatchInfo.Description))
        {
            errors.Add("Patch description is required");
        }

        // Validate target products
        if (string.IsNullOrWhiteSpace(config.TargetProducts.ProductFamily))
        {
            errors.Add("Product family is required");
        }

        if (string.IsNullOrWhiteSpace(config.TargetProducts.ProductVersion))
        {
            errors.Add("Product version is required");
        }

        // Validate modules
        if (config.TargetProducts.Modules.Count == 0)
        {
            errors.Add("At least one target module must be specified");
        }

        // Each module entry is deconstructed into its key and value and validated against the same
        // shared error list.
        foreach (var (moduleName, moduleConfig) in config.TargetProducts.Modules)
        {
            await ValidateModuleConfigurationAsync(moduleName, moduleConfig, errors).ConfigureAwait(false);
        }

        if (errors.Count > 0)
        {
            // Example: a missing version and a missing product family give "Configuration
            // validation failed:", then "- Patch version is required" and "- Product family is
            // required", each on its own line.
            var errorMessage = $"Configuration validation failed:\n" + 
                             string.Join("\n", errors.Select(e => $"- {e}"));
            
            // The log entry joins the errors with "; " so the same list fits on a single log line.
            _logger.LogError("Configuration validation failed: {Errors}", string.Join("; ", errors));
            throw new InvalidOperationException(errorMessage);
        }

        _logger.LogDebug("Configuration validation completed successfully");
    }

    /// <summary>
    /// Validates individual module configuration
    /// </summary>
    /// <param name="moduleName">Name of the module</param>
    /// <param name="moduleConfig">Module configuration to validate</param>
    /// <param name="errors">List to add validation errors to</param>
    private async Task ValidateModuleConfigurationAsync(string moduleName, ModuleConfiguration moduleConfig, List<string> errors)
    {
        // Validate version range
        if (string.IsNullOrWhiteSpace(moduleConfig.MinVersion))
        {
            errors.Add($"Module '{moduleName}': MinVersion is required");
        }
        else if (!Version.TryParse(moduleConfig.MinVersion, out _))
        {
            // Version.TryParse needs at least a major and minor part, so "2.1" parses but "2",
            // "v2.1" or "2.1-beta" fail.
            errors.Add($"Module '{moduleName}': MinVersion '{moduleConfig.MinVersion}' is not a valid version format");
        }

        // MaxVersion is optional; null or whitespace skips the format check entirely.
        if (!string.IsNullOrWhiteSpace(moduleConfig.MaxVersion))
        {
            if (!Version.TryParse(moduleConfig.MaxVersion, out _))
            {
                errors.Add($"Module '{moduleName}': MaxVersion '{moduleConfig.MaxVersion}' is not a valid version format");
            }
        }

        // Validate registry configuration
        var registryConfig = moduleConfig.GetEffectiveRegistryConfig(moduleName);
        
        // IsValid is checked separately from the four field checks below, so a configuration
        // failing both adds a general message plus one message per missing field.
        if (!registryConfig.IsValid())
        {
            errors.Add($"Module '{moduleName}': Invalid registry configuration - InstallPath and Version configurations are required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.InstallPath.RegistryPath))
        {
            errors.Add($"Module '{moduleName}': InstallPath registry path is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.InstallPath.KeyName))
        {
            errors.Add($"Module '{moduleName}': InstallPath key name is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.Version.RegistryPath))
        {
            errors.Add($"Module '{moduleName}': Version registry path is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.Version.KeyName))
        {
            errors.Add($"Module '{moduleName}': Version key name is required");
        }

        // The method performs no real asynchronous work; awaiting a completed task only keeps its
        // async signature.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Saves patch configuration to file
    /// </summary>
    /// <param name="config">Configuration to save</param>
    /// <param name="configPath">Path to save configuration to</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task SaveConfigurationAsync(PatchConfiguration config, string configPath, CancellationToken cancellationToken = default)
    {
        // These null checks run before the try block, so their exceptions are not logged.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(configPath);

        try
        {
            _logger.LogInformation("Saving patch configuration to: {ConfigPath}", configPath);
            
            // The output is camel-cased and indented. LoadConfigurationAsync can read it back
            // because its read options match names case-insensitively.
            var json = JsonSerializer.Serialize(config, WriteOptions);

            // WriteAllTextAsync creates the file, or overwrites it if it already exists.
            await File.WriteAllTextAsync(configPath, json, cancellationToken).ConfigureAwait(false);
            
            _logger.LogInformation("Successfully saved configuration to: {ConfigPath}", configPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save configuration to: {ConfigPath}", configPath);
            throw;
        }
    }
}
