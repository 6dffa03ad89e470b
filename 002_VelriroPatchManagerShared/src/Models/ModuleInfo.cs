namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// An installed module as detected in the registry
/// </summary>
public sealed class ModuleInfo
{
    public string Name { get; set; } = string.Empty;
    public string? InstallPath { get; set; }
    public Version? InstalledVersion { get; set; }
    public string? InstalledVersionString { get; set; }
    public bool IsInstalled { get; set; }
    public string? RegistryPath { get; set; }
    public List<string>? ServiceNames { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new();
    public bool IsCompatible { get; set; }
    public string? CompatibilityMessage { get; set; }
}
