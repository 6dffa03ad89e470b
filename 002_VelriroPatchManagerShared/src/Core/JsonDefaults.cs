using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Core;

/// <summary>
/// Central place for the app's JsonSerializerOptions so the reader and writer
/// settings are declared once.
/// </summary>
public static class JsonDefaults
{
    /// <summary>Lenient read defaults: camelCase names, matched
    /// case-insensitively so both camelCase and PascalCase keys deserialize,
    /// trailing commas tolerated, comments skipped.</summary>
    public static JsonSerializerOptions ReadOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = false
    };

    /// <summary>Indented write defaults for files meant to be human-read.
    /// No properties are ignored by default.</summary>
    public static JsonSerializerOptions WriteOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>Compact write defaults for JSON that is only read back by code,
    /// where indentation buys nothing.</summary>
    public static JsonSerializerOptions CompactWriteOptions { get; } = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}
