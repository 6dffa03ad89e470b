using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Patch configuration as read from patch-config.json
/// </summary>
public sealed class PatchConfiguration
{
    public PatchInfo PatchInfo { get; set; } = new();
    public TargetProducts TargetProducts { get; set; } = new();
    public RegistryKeys? RegistryKeys { get; set; }
}

/// <summary>
/// Identity and description of a patch
/// </summary>
public sealed class PatchInfo
{
    public Guid Id { get; set; }
    public string? Version { get; set; }
    public DateTime ReleaseDate { get; set; }
    public string? Description { get; set; }
    public PatchSeverity Severity { get; set; }
}

/// <summary>
/// The product suite and the modules a patch targets, keyed by module name
/// </summary>
public sealed class TargetProducts
{
    public string? ProductFamily { get; set; }
    public string? ProductVersion { get; set; }
    public Dictionary<string, ModuleConfiguration> Modules { get; set; } = new();
    public RegistryPathConfig? SuiteRegistryConfig { get; set; }
}

/// <summary>
/// Version range, services and registry locations of one target module
/// </summary>
public sealed class ModuleConfiguration
{
    public string? ProductVersion { get; set; }
    public string MinVersion { get; set; } = string.Empty;
    public string? MaxVersion { get; set; }
    public string? ServiceName { get; set; }
    public ModuleRegistryConfig RegistryConfig { get; set; } = new();

    /// <summary>
    /// The module's service names: ServiceName and the registry configuration's ServiceNames,
    /// without blanks or duplicates.
    /// </summary>
    [JsonIgnore]
    public List<string> EffectiveServiceNames =>
        new[] { ServiceName }.Concat(RegistryConfig?.ServiceNames ?? new List<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The configured registry locations, or, when none are configured, the default ones under
    /// SOFTWARE\Velriro\&lt;module&gt;.
    /// </summary>
    public ModuleRegistryConfig GetEffectiveRegistryConfig(string moduleName)
    {
        if (RegistryConfig != null &&
            (!string.IsNullOrWhiteSpace(RegistryConfig.InstallPath?.RegistryPath) ||
             !string.IsNullOrWhiteSpace(RegistryConfig.Version?.RegistryPath)))
        {
            return RegistryConfig;
        }

        var defaultPath = $@"{Constants.Registry.BasePath}\{moduleName}";
        return new ModuleRegistryConfig
        {
            InstallPath = new RegistryPathConfig { RegistryPath = defaultPath, KeyName = Constants.Registry.InstallDirValue },
            Version = new RegistryPathConfig { RegistryPath = defaultPath, KeyName = Constants.Registry.VersionValue },
            ServiceNames = RegistryConfig?.ServiceNames,
            CustomProperties = RegistryConfig?.CustomProperties ?? new()
        };
    }
}

/// <summary>
/// Registry value names of the suite's install path and version
/// </summary>
public sealed class RegistryKeys
{
    public string InstallPath { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}

/// <summary>
/// Where a module's install path, version and extra properties are kept in the registry
/// </summary>
public sealed class ModuleRegistryConfig
{
    public RegistryPathConfig InstallPath { get; set; } = new();
    public RegistryPathConfig Version { get; set; } = new();
    public List<string>? ServiceNames { get; set; }
    public Dictionary<string, RegistryPathConfig> CustomProperties { get; set; } = new();

    public bool IsValid() => InstallPath?.IsComplete() == true && Version?.IsComplete() == true;
}

/// <summary>
/// One registry value: the key path under HKEY_LOCAL_MACHINE and the value name
/// </summary>
public sealed class RegistryPathConfig
{
    private const string SoftwarePrefix = @"SOFTWARE\";
    private const string Wow64Prefix = @"SOFTWARE\WOW6432Node\";

    public string RegistryPath { get; set; } = string.Empty;
    public string KeyName { get; set; } = string.Empty;

    /// <summary>
    /// The path as 32-bit programs see it on 64-bit Windows (under SOFTWARE\WOW6432Node).
    /// </summary>
    public string GetEffectiveRegistryPath32()
    {
        if (RegistryPath.StartsWith(Wow64Prefix, StringComparison.OrdinalIgnoreCase) ||
            !RegistryPath.StartsWith(SoftwarePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return RegistryPath;
        }

        return Wow64Prefix + RegistryPath.Substring(SoftwarePrefix.Length);
    }

    public string GetEffectiveKeyName32() => KeyName;

    internal bool IsComplete() => !string.IsNullOrWhiteSpace(RegistryPath) && !string.IsNullOrWhiteSpace(KeyName);
}
